using System;
using System.IO;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Contains a iconfile that the plugin defines and will be displayed in the user interface of the SLC Management Client.
    /// </summary>
    [DataContract]
    public class ACMSIcon
    {
        /// <summary>
        /// Constructs a new instance of an <see cref="ACMSIcon"/>.
        /// </summary>
        /// <param name="pluginId">The Id of the plugin that this icon belongs to.</param>
        /// <param name="key">The name of the image to ensure a unique way of identifying the images for a specific plugin with the specified id.</param>
        /// <param name="mediaType">The Media Type (hence the 'mime-type') of the image, which defaults to 'image/png' if nothing is specified.</param>
        /// <param name="actGetIconStream">A functionpointer to a function that returns the Stream with the actual image. Not serialized in communication with the SLC.</param>
        public ACMSIcon(Guid pluginId, string key, string mediaType, Func<Stream>actGetIconStream)
        {
            Id = pluginId;
            Key = key;
            MediaType = mediaType;
            // The delegate is kept rather than a stream, so every read of Icon calls it again, and
            // the caller owns and disposes each stream it gets.
            m_actGetIconStream = actGetIconStream;
        }

        /// <summary>
        /// Gets or sets the id of the plugin.
        /// </summary>
        [DataMember]
        public Guid Id
        {
            get;
            // Only this assembly can change Id, Key and MediaType after construction.
            internal set;
        }

        /// <summary>
        /// Gets or sets the key of the icon.
        /// </summary>
        [DataMember]
        public string Key
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets the media type of the icon, which defaults to 'image/png' if nothing is specified.
        /// </summary>
        [DataMember]
        public string MediaType
        {
            get;
            internal set;
        }

        /// <summary>
        /// This field is not a data member, so an instance rebuilt by a serializer has no delegate,
        /// and its Icon is null.
        /// </summary>
        private Func<Stream> m_actGetIconStream;
        /// <summary>
        /// Gets or sets the icon (after decoding) of the plugin.
        /// </summary>
        public Stream Icon
        {
            get
            {
                // Null when no delegate was given.
                return m_actGetIconStream?.Invoke();
            }
        }
    }
}
