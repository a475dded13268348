/*
 * Static extension methods that turn personnel, operator, credential, personnel-type and generic
 * object records from the client model into ACM Server credential holders, search results and
 * units. Each id is built by UnitIdentifier from the record's class type and object id.
 * ToACMSCredentialHolder starts the holder with a growable List of properties, which
 * AppendProperties and AppendRoles then add to or replace. AppendProperties adds nothing unless
 * Properties can be cast to ICollection. Null inputs give null or leave the holder unchanged,
 * except in ToACMSUnit, which reads its argument without a check.
 */
using Calbevia.ACMServer.Plugins;
using System.Collections.Generic;
using System.Linq;
using VideoOS.CCure9k.Client.Model;
using CCure9kAcmServerPlugin.Identifiers;

namespace CCure9kAcmServerPlugin
{
    /// <summary>
    /// Class containing conversion methods.
    /// </summary>
    public static class ConversionExtensions
    {
        /// <summary>
        /// Converts a CCurePersonnel instance to an ACMSCredentialHolderSearchResult instance.
        /// </summary>
        /// <param name="personnel"></param>
        /// <returns></returns>
        public static ACMSCredentialHolderSearchResult ToACMSCredentialHolderSearchResult(
            this CCurePersonnel personnel)
        {
            // A null personnel record returns null instead of throwing, so the result can be
            // passed on to code that checks for null.
            if (personnel == null)
            {
                return null;
            }

            // The id is built from the class type together with the object id, and PictureKey
            // reuses the same value, so a holder's id and its picture key are always equal.
            var id = UnitIdentifier.ToACMSId(personnel.ClassType, personnel.ObjectID);
            return new ACMSCredentialHolderSearchResult
            {
                Id = id,
                Name = personnel.Name,
                PictureKey = id
            };
        }

        /// <summary>
        /// Converts a CCurePersonnel instance to an ACMSCredentialHolder instance.
        /// </summary>
        /// <param name="personnel"></param>
        /// <returns></returns>
        public static ACMSCredentialHolder ToACMSCredentialHolder(
            this CCurePersonnel personnel)
        {
            if (personnel == null)
            {
                return null;
            }

            // A List is used so that the AppendProperties overloads can later add entries through
            // their ICollection cast.
            var properties = new List<ACMSProperty>();
            properties.Add(new ACMSProperty
            {
                Key = Constants.Properties.CredentialHolder_Description,
                Value = personnel.Description
            });
            // The Enabled value is the negation of Disabled, written as a string, so Disabled =
            // false gives "True" and Disabled = true gives "False".
            properties.Add(new ACMSProperty
            {
                Key = Constants.Properties.CredentialHolder_Enabled,
                Value = (!personnel.Disabled).ToString()
            });

            var id = UnitIdentifier.ToACMSId(personnel.ClassType, personnel.ObjectID);
            return new ACMSCredentialHolder
            {
                Id = id,
                Name = personnel.Name,
                PictureKey = id,
                Properties = properties
            };
        }

        /// <summary>
        /// Add holder properties if credentials are not empty.
        /// </summary>
        /// <param name="holder"></param>
        /// <param name="credentials"></param>
        public static void AppendProperties(this ACMSCredentialHolder holder,
            List<CCureCredential> credentials)
        {
            // The cast gives null when the holder is null, when its Properties is null, or when
            // Properties is not an ICollection. In each of these cases nothing is added.
            var properties = holder?.Properties as ICollection<ACMSProperty>;
            if (properties != null && credentials != null && credentials.Count > 0)
            {
                // All card numbers go into one property, joined with a comma and a space in list
                // order. For example, cards 1001 and 1002 give "1001, 1002". An empty or null list
                // adds no property at all.
                var cardNumberString = string.Join(", ", credentials.Select(c => c.CardNumber));
                properties.Add(new ACMSProperty
                {
                    Key = Constants.Properties.CredentialHolder_CardNumbers,
                    Value = cardNumberString
                });
            }
        }

        /// <summary>
        /// Adds holder-roles
        /// </summary>
        /// <param name="holder"></param>
        /// <param name="personnelTypes"></param>
        public static void AppendRoles(this ACMSCredentialHolder holder,
            List<CCurePersonnelType> personnelTypes)
        {
            if (holder != null)
            {
                // Any existing roles are replaced, not merged. A null list sets the roles to null,
                // and unnamed types are dropped. The LINQ query is deferred, so it runs against
                // the list only when the roles are enumerated.
                holder.CredentialHolderRoles = personnelTypes?.Where(pt => pt.Name != null).Select(pt => pt.Name);
            }

        }

        /// <summary>
        /// Add holder properties if the operator has a name.
        /// </summary>
        /// <param name="holder"></param>
        /// <param name="oper"></param>
        public static void AppendProperties(this ACMSCredentialHolder holder,
            CCureOperator oper)
        {
            var properties = holder?.Properties as ICollection<ACMSProperty>;

            // Only the operator's name is checked. When the name is present, the operator id and
            // the name are added together, and when it is missing neither is added.
            if (properties != null && oper?.Name != null )
            {
                properties.Add(new ACMSProperty
                {
                    Key = Constants.Properties.CredentialHolder_OperatorID,
                    Value = oper.ObjectID.ToString()
                });
                properties.Add(new ACMSProperty
                {
                    Key = Constants.Properties.CredentialHolder_OperatorName,
                    Value = oper.Name.ToString()
                });
            }
        }

        /// <summary>
        /// Converts a CCureObject to a ACMSUnit object.
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static ACMSUnit ToACMSUnit(this CCureObject o)
        {
            // Unlike the personnel converters, this method has no null check, so o must not be
            // null.
            var id = UnitIdentifier.ToACMSId(o.ClassType, o.ObjectID);
            var unitTypeId = UnitTypeIdentifier.ToACMSId(o.ClassType);
            // A parent id is built only when both the parent object id and the parent class type
            // are present. For example, ParentObjectID 5 with ParentClassType "X" gives new
            // UnitIdentifier(5, "X").ToACMSId(). If either value is missing, the parent id is
            // null.
            var parentId = o.ParentObjectID.HasValue && !string.IsNullOrEmpty(o.ParentClassType)
                ? new UnitIdentifier(o.ParentObjectID.Value, o.ParentClassType).ToACMSId()
                : null;

            List<ACMSProperty> props = new List<ACMSProperty>();

            // ShuntTime is read as a string from the object's additional properties and copied
            // only when present. Without it, the unit gets an empty property list.
            var shuntTime = o.GetAdditionalPropertyValue<string>("ShuntTime");
            if (shuntTime != null)
            {
                props.Add(new ACMSProperty("ShuntTime", shuntTime));
            }

            return new ACMSUnit(id, o.Name, null, props, unitTypeId, parentId);
        }
    }
}
