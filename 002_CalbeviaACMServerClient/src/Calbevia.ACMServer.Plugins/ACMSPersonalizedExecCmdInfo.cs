using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// This class transports the password and username on an execute personalised command
    /// </summary>
    [DataContract]
    public class ACMSPersonalizedExecCmdInfo
    {
        /// <summary>
        /// Creates a new instance of an <see cref="ACMSPersonalizedExecCmdInfo"/>.
        /// </summary>
        public ACMSPersonalizedExecCmdInfo()
        { }

        /// <summary>
        /// Creates a new instance of an <see cref="ACMSPersonalizedExecCmdInfo"/>, which will be supplied when fetching a
        /// personalized configuration and when executing a personalised command.
        /// </summary>
        /// <param name="operationalInstanceId">The id of the sourcing unit.</param>
        /// <param name="commandTypeId">The id of the command that is to be executed.</param>
        /// <param name="userName">The userName for the SLC user.</param>
        /// <param name="password">The password for the SLC user.</param>
        public ACMSPersonalizedExecCmdInfo(string operationalInstanceId, string commandTypeId, string userName, string password)
        {
            // Both ids are stored unchecked, so either may be null or empty.
            OperationalInstanceId = operationalInstanceId;
            CommandTypeId = commandTypeId;
            UserName = userName;
            // The password is a plain string marked DataMember, so it is serialized together with
            // the user name and ids.
            Password = password;
        }

        /// <summary>
        /// The id of the sourcing unit.
        /// </summary>
        [DataMember]
        public string OperationalInstanceId
        {
            get;
            set;
        }
        
        /// <summary>
        /// The id of the command that is to be executed.
        /// </summary>
        [DataMember]
        public string CommandTypeId
        {
            get;
            set;
        }

        /// <summary>
        /// The userName for the SLC user.
        /// </summary>
        [DataMember]
        public string UserName
        {
            get;
            set;
        }

        /// <summary>
        /// The password for the SLC user.
        /// </summary>
        [DataMember]
        public string Password
        {
            get;
            set;
        }
    }
}
