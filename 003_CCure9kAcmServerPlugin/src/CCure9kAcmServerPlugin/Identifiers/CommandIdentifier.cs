/*
 * Converts between a CCure action type and a string ID made by putting a fixed prefix in front of
 * it. ToACMSId builds that string, and FromACMSId strips the prefix back off, returning null for
 * anything it cannot read.
 */
using System;

namespace CCure9kAcmServerPlugin.Identifiers
{
    public class CommandIdentifier
    {
        #region Private Constants

        private const string PREFIX_ActionType = "CCURE-V1-ActionType-";

        #endregion Private Constants

        #region Public Properties

        public string CCureActionType { get; private set; }

        #endregion Public Properties

        #region Constructors

        public CommandIdentifier(string actionType)
        {
            CCureActionType = actionType;
        }

        #endregion Constructors

        #region Instance Methods

        public string ToACMSId()
        {
            return ToACMSId(CCureActionType);
        }

        #endregion Instance Methods

        #region Static Methods

        public static CommandIdentifier FromACMSId(string acmsTypeID)
        {
            CommandIdentifier retVal = null;
            // Null input, or a string without the exact prefix, gives null rather than an
            // exception; for example "CCURE-V1-ActionType-Open" yields action type "Open".
            if (acmsTypeID != null && acmsTypeID.StartsWith(PREFIX_ActionType))
            {
                string actionType = acmsTypeID.Substring(PREFIX_ActionType.Length);
                if (!string.IsNullOrEmpty(actionType))
                {
                    retVal = new CommandIdentifier(actionType);
                }
            }
            return retVal;
        }

        public static string ToACMSId(string ccureActionType)
        {
            // A null action type interpolates as empty, giving the bare prefix, which FromACMSId
            // maps back to null.
            return $"{PREFIX_ActionType}{ccureActionType}";
        }

        #endregion Static Methods

    }
}
