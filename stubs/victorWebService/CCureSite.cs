// Stand-in for the CCure 9000 server behind victorWebService: a small site held in memory,
// loaded from victorWebService.json, with its sessions, queries, actions and persisted objects.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace VictorWebService
{
    public class CCureSite
    {
        public const string NextGen = "SoftwareHouse.NextGen.Common.";
        public const string CrossFire = "SoftwareHouse.CrossFire.Common.";

        // What each action does to its target: the property it sets, the value, and the state code CCure journals for it.
        private static readonly Dictionary<string, (string Property, JToken Value, string StateCode)> s_actionEffects =
            new Dictionary<string, (string, JToken, string)>(StringComparer.OrdinalIgnoreCase) {
                [NextGen + "Actions.LockDoor"] = ("MonitorState", "Locked", "Locked"),
                [NextGen + "Actions.UnLockDoor"] = ("MonitorState", "Closed", "Unlocked"),
                [NextGen + "Actions.MomentaryUnLockDoor"] = ("MonitorState", "Closed", "MomentaryUnlock"),
                [NextGen + "Actions.ArmInput"] = ("ActiveStatus", "Active", "Active"),
                [NextGen + "Actions.DisarmInput"] = ("ActiveStatus", "Inactive", "Inactive"),
                [NextGen + "Actions.ActivateOutput"] = ("ActiveStatus", "Active", "Active"),
                [NextGen + "Actions.DeactivateOutput"] = ("ActiveStatus", "Inactive", "Inactive"),
                [CrossFire + "Actions.ActivateEvent"] = ("Active", true, "Active"),
                [CrossFire + "Actions.DeactivateEvent"] = ("Active", false, "Inactive"),
                [CrossFire + "Actions.AckEvent"] = ("Acknowledged", true, "Acknowledged"),
            };

        private readonly JObject _data;
        private readonly List<JObject> _objects;
        private readonly ConcurrentDictionary<string, string> _sessionsByToken = new ConcurrentDictionary<string, string>();

        public CCureSite(string dataFile)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            _objects = _data["Objects"].Children<JObject>().ToList();
        }

        public JToken this[string section] => _data[section];

        /// <summary>
        /// Signs in an account; gives the token and its session id, or null when the account is not known or the password is wrong.
        /// </summary>
        public (string Token, string SessionId)? Login(string userName, string password)
        {
            bool known = _data["Accounts"].Any(a => string.Equals((string) a["UserName"], userName, StringComparison.OrdinalIgnoreCase)
                                                    && (string) a["Password"] == password);
            if (!known) {
                return null;
            }

            string token = Guid.NewGuid().ToString();
            string sessionId = Guid.NewGuid().ToString("N");
            _sessionsByToken[token] = sessionId;
            return (token, sessionId);
        }

        public void Logout(string token)
        {
            if (token != null) {
                _sessionsByToken.TryRemove(token, out _);
            }
        }

        /// <summary>
        /// A call is signed in by the token it carries while that is live, or, carrying none, by the session-id header of a live session.
        /// </summary>
        public bool IsSignedIn(string token, string sessionId)
        {
            return token != null
                       ? _sessionsByToken.ContainsKey(token)
                       : !string.IsNullOrEmpty(sessionId) && _sessionsByToken.Values.Contains(sessionId);
        }

        public List<JObject> GetAll(string classType)
        {
            lock (_objects) {
                return _objects.Where(o => string.Equals((string) o["ClassType"], classType, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        public JObject Find(string classType, int objectId)
        {
            return GetAll(classType).FirstOrDefault(o => (int) o["ObjectID"] == objectId);
        }

        /// <summary>
        /// The objects of a type that meet the equality where-clauses ("Name=? AND ObjectID=?") with their arguments.
        /// </summary>
        public List<JObject> Query(string typeFullName, string whereClause, IList<string> arguments)
        {
            var clauses = string.IsNullOrWhiteSpace(whereClause)
                              ? new string[0]
                              : whereClause.Split(new[] { " AND " }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray();
            if (clauses.Length != (arguments?.Count ?? 0) || clauses.Any(c => !c.EndsWith("=?"))) {
                throw new ArgumentException($"Unsupported where clause '{whereClause}' for {arguments?.Count ?? 0} arguments.");
            }

            var properties = clauses.Select(c => c.Substring(0, c.Length - 2).Trim()).ToArray();
            return GetAll(typeFullName)
                   .Where(o => properties.Select((p, i) => string.Equals(o[p]?.ToString(), arguments[i], StringComparison.OrdinalIgnoreCase)).All(m => m))
                   .ToList();
        }

        /// <summary>
        /// The property names that the objects of a type hold.
        /// </summary>
        public List<string> GetSchema(string classType)
        {
            return GetAll(classType).SelectMany(o => o.Properties().Select(p => p.Name)).Distinct().ToList();
        }

        /// <summary>
        /// Executes an action on its target; gives the changed object and the state code for the journal.
        /// </summary>
        public (JObject Target, string StateCode) ExecuteAction(string actionTypeFullName, string targetType, int targetId)
        {
            if (!s_actionEffects.TryGetValue(actionTypeFullName ?? string.Empty, out var effect)) {
                throw new ArgumentException($"Unknown action '{actionTypeFullName}'.");
            }

            var action = _data["Actions"].FirstOrDefault(a => a["ActionTypeFullNames"].Any(n => string.Equals((string) n, actionTypeFullName, StringComparison.OrdinalIgnoreCase)));
            string actionTarget = (string) action?["ActionProperties"]?["TargetType"];
            if (!string.Equals(actionTarget, targetType, StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException($"Action '{actionTypeFullName}' does not apply to '{targetType}'.");
            }

            var target = Find(targetType, targetId) ?? throw new KeyNotFoundException($"No {targetType} with ObjectID {targetId}.");
            lock (_objects) {
                target[effect.Property] = effect.Value.DeepClone();
            }

            return (target, effect.StateCode);
        }

        /// <summary>
        /// The journal notification of an object whose state changed, as CCure journals it.
        /// </summary>
        public static JObject ObjectChangedState(JObject target, string stateCode)
        {
            var xml = new XElement("LogMessage",
                                   new XElement("MessageType", "ObjectChangedState"),
                                   new XElement("StateCode", stateCode),
                                   new XElement("PrimaryObjectName", (string) target["Name"]));
            return new JObject {
                                   ["MessageType"] = CrossFire + "LogMessageFormats.ObjectChangedState",
                                   ["XmlMessage"] = xml.ToString(SaveOptions.DisableFormatting),
                                   ["MessageObjects"] = new JArray(target.DeepClone()),
                                   ["TimeStamp"] = DateTime.UtcNow
                               };
        }

        /// <summary>
        /// Completes a journal notification handed in from outside: each message object named by ClassType and ObjectID
        /// becomes the site's object, and the time stamp is now unless it has one.
        /// </summary>
        public JObject Complete(JObject notification)
        {
            if (notification["MessageObjects"] is JArray objects) {
                notification["MessageObjects"] = new JArray(objects.Select(o => (JToken) Find((string) o["ClassType"], (int?) o["ObjectID"] ?? 0)?.DeepClone() ?? o));
            }

            notification["TimeStamp"] = notification["TimeStamp"] ?? DateTime.UtcNow;
            return notification;
        }

        /// <summary>
        /// Adds an object of the given type with the given properties.
        /// </summary>
        public JObject Persist(string type, IList<string> propertyNames, IList<string> propertyValues)
        {
            if (string.IsNullOrEmpty(type) || (propertyNames?.Count ?? 0) != (propertyValues?.Count ?? 0)) {
                throw new ArgumentException("Persist needs a Type and as many PropertyValues as PropertyNames.");
            }

            var created = new JObject();
            for (int i = 0; i < (propertyNames?.Count ?? 0); i++) {
                created[propertyNames[i]] = propertyValues[i];
            }

            lock (_objects) {
                created["ObjectID"] = _objects.Max(o => (int) o["ObjectID"]) + 1;
                created["ClassType"] = type;
                if (created["Name"] == null && (created["LastName"] != null || created["FirstName"] != null)) {
                    created["Name"] = string.Join(", ", new[] { (string) created["LastName"], (string) created["FirstName"] }.Where(n => !string.IsNullOrEmpty(n)));
                }

                _objects.Add(created);
            }

            return created;
        }
    }
}
