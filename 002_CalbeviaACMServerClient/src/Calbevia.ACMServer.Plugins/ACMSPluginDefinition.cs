using Org.BouncyCastle.Crypto.Digests;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// The definition of the extension to MIP VMS that implements the Enterprise Access Control Framework. 
    /// </summary>
    [DataContract]
    public class ACMSPluginDefinition
    {
        /// <summary>
        /// The id of the Plugin.
        /// </summary>
        [DataMember]
        public virtual Guid Id { get; set; }

        /// <summary>
        /// The name set to it in the access control system.
        /// </summary>
        [DataMember]
        public virtual string Name { get; set; }

        /// <summary>
        /// The manufacturer of the plugin.
        /// </summary>
        [DataMember]
        public virtual string Manufacturer { get; set; }

        /// <summary>
        /// The version of this plugin.
        /// </summary>
        [DataMember]
        public virtual string Version { get; set; }

        /// <summary>
        /// The list of plugins in this definition. A abstract class.
        /// </summary>
        [DataMember]
        public virtual IEnumerable<ACMSPluginBase> Plugins { get; set; }

        /// <summary>
        /// This method is trigger when the <see cref="ACMSPluginDefinition"/> will stop being used by the SLC, for example upon close down. 
        /// </summary>
        public virtual void Close()
        {

        }

        /// <summary>
        /// This method can be used to get more consistent GUID:s from the same input data. 
        ///	Guid.NewGuid is not used since this method is not good enough especially for use from old processor without 
        ///	hardware random generators.
        /// </summary>
        /// <returns>A new Guid based on the given values.</returns>
        public static Guid ComputeUniqueId(params string[] astrKeyValues)
        {
            // Guid.Empty is returned only if no hash is produced.
            Guid ret = Guid.Empty;
            // The keys are joined without a separator, so ("ab", "c") and ("a", "bc") produce the
            // same Guid.
            string combo = string.Concat(astrKeyValues);
            // Encoding.Default depends on the platform, so keys with non-ASCII characters can give
            // different bytes, and thus a different Guid, on another machine.
            byte[] bytes = Encoding.Default.GetBytes(combo);

            if (bytes != null)
            {
                byte[] result = new byte[16];
                MD5Digest md5 = new MD5Digest();
                md5.BlockUpdate(bytes, 0, bytes.Length);
                // MD5 produces exactly 16 bytes, the size of a Guid. The same key strings
                // therefore always map to the same Guid on the same encoding.
                md5.DoFinal(result, 0);
                if (result != null && result != null && result.Length == 16)
                    ret = new Guid(result);
            }
            return ret;
        }

        public ACMSPluginDefinition()
        { }
    }
}
