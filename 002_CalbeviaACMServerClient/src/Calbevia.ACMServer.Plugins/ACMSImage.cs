using System;
using System.IO;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Contains an image that will be presented in the user interface of the video management client.
    /// </summary>
    [DataContract]
    public class ACMSImage
    {
        /// <summary>
        /// Constructs a new instance of an <see cref="ACMSImage"/>.
        /// </summary>
        /// <param name="systemId">The id of the system that this image belongs to.</param>
        /// <param name="key">The name of the image to ensure a unique way of identifying the images for a specific system with the specified id.</param>
        /// <param name="mediaType">The Media Type (hence the 'mime-type') of the image, which defaults to 'image/png' if nothing is specified.</param>
        /// <param name="actGetImageStream">A functionpointer to a function that returns the Stream with the actual image. Not serialized in communication with the SLC.</param>
        public ACMSImage(Guid systemId, string key, string mediaType, Func<Stream> actGetImageStream)
        {
            Id = systemId;
            Key = key;
            MediaType = mediaType;
            // Only the factory is kept here. No stream is opened until Image is read.
            m_actGetImageStream = actGetImageStream;
        }
        /// <summary>
        /// Constructs a new instance of an <see cref="ACMSImage"/>.
        /// </summary>
        /// <param name="systemId">The id of the system that this image belongs to.</param>
        /// <param name="key">The name of the image to ensure a unique way of identifying the images for a specific system with the specified id.</param>
        /// <param name="credentialHolderId">The credential holder id, unique for each credential holder and used for identifying the image down in the communication stack when both are present.</param>
        /// <param name="mediaType">The Media Type (hence the 'mime-type') of the image, which defaults to 'image/png' if nothing is specified.</param>
        /// <param name="actGetImageStream">A functionpointer to a function that returns the Stream with the actual image. Not serialized in communication with the SLC.</param>
        public ACMSImage(Guid systemId, string key, string credentialHolderId, string mediaType, Func<Stream> actGetImageStream)
        {
            Id = systemId;
            Key = key;
            // CredentialHolderId is marked IgnoreDataMember, so it is not sent when the image is
            // serialized.
            CredentialHolderId = credentialHolderId;
            MediaType = mediaType;
            m_actGetImageStream = actGetImageStream;
        }

        /// <summary>
        /// Gets or sets the id of the system.
        /// </summary>
        [DataMember]
        public Guid Id
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the key of the image.
        /// </summary>
        [DataMember]
        public string Key
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the media type of the icon, which defaults to 'image/png' if nothing is specified.
        /// </summary>
        [DataMember]
        public string MediaType
        {
            get;
            set;
        }

        /// <summary>
        /// This is not a DataMember and is never serialized. An instance created by deserialization
        /// has a null factory, so its Image is null.
        /// </summary>
        private Func<Stream> m_actGetImageStream;

        /// <summary>
        /// Gets the image (after decoding) of the system.
        /// </summary>
        public Stream Image
        {
            get
            {
                // Each read calls the factory again, so reading Image twice makes two separate
                // calls and can return two different streams.
                if (m_actGetImageStream != null)
                    return m_actGetImageStream.Invoke();
                // No factory, for example after deserialization, means no image.
                return null;
            }
        }

        /// <summary>
        /// Gets or sets the optional identifier for the credential holder that this image belongs to, this is used when communicating about images in a flat mode.
        /// </summary>
        [IgnoreDataMember]
        public string CredentialHolderId { get; set; }
    }
}
