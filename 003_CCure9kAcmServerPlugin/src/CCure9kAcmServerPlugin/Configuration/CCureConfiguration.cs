/*
 * Pulls object types, journal types, actions, custom events and readers from a CCure web service,
 * merges them with built-in defaults into mapping lists, and converts those mappings into an
 * ACMSConfiguration of event, state, unit, command and server elements. FetchAsync is the entry
 * point. It fills the command, object-type, event-type and custom-event lists first. It then walks
 * a worklist of object types to import the objects of each type, which can activate more types as
 * it goes. Finally it calls ProcessTypeInheritance so subtypes pick up their base types' actions,
 * categories, event types and icons. ToACMSConfiguration is then called on the returned instance,
 * and it also places reader units under the doors that reference them. DumpActiveObjects only
 * writes trace output.
 */
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using VideoOS.CCure9k.Client;
using VideoOS.CCure9k.Client.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CCure9kAcmServerPlugin.Identifiers;

namespace CCure9kAcmServerPlugin.Configuration
{
    /// <summary>
    /// Mutable result of FetchAsync: the lists are get-only, but their contents are added during
    /// the fetch, and the mapping objects in them are changed in place by the worklist loop and by
    /// ProcessTypeInheritance.
    /// </summary>
    public class CCureConfiguration
    {
        private static ILog Logger { get; } = LogManager.GetLogger(typeof(CCureConfiguration));

        /// <summary>
        /// One mapping per CCure object type; IsActive decides whether it becomes a unit type in
        /// ToACMSConfiguration, and InheritedParentTypes is filled while objects are imported.
        /// </summary>
        public List<ObjectTypeMapping> ObjectTypes { get; } = new List<ObjectTypeMapping>();
        /// <summary>
        /// One entry per full action type name of each CCure action, in the order met; a name that
        /// appears under several actions is added once per appearance.
        /// </summary>
        public List<ActionTypeMapping> CommandTypes { get; } = new List<ActionTypeMapping>();

        /// <summary>
        /// One mapping per CCure journal type; unlike object and command types, a journal type
        /// without a default mapping is created active.
        /// </summary>
        public List<EventTypeMapping> EventTypes { get; } = new List<EventTypeMapping>();

        /// <summary>
        /// Imported CCure object instances, kept unique by ObjectID together with a
        /// case-insensitive ObjectType.
        /// </summary>
        public List<ObjectMapping> Objects { get; } = new List<ObjectMapping>();

        /// <summary>
        /// One active entry per CCure custom event object; ToACMSConfiguration makes each one an
        /// event type accepted by every active unit type and by the server type.
        /// </summary>
        public List<XFEventMapping> XFEvents { get; } = new List<XFEventMapping>();

        /// <summary>
        /// percent is a fraction, not a value out of 100; FetchAsync reports steps from 0.2 up to
        /// 0.8.
        /// </summary>
        public delegate void ReportProgress(double percent, string message);

        /// <summary>
        /// The web queries run one after another in the order below, and any exception from them
        /// leaves the returned task faulted. reportProgress may be null. The reader list is fetched
        /// up front so that door reader IDs can be resolved locally while objects are imported,
        /// instead of with one query per door.
        /// </summary>
        public static async Task<CCureConfiguration> FetchAsync(CCureWebClient webClient, ReportProgress reportProgress)
        {
            Logger.Trace($@"CCureConfiguration.FetchAsync BEGIN...");

            var result = new CCureConfiguration();
            // Each entry is used as a key/value pair: Key is the CCure type full name used for all
            // matching, and Value becomes the display name of the object type.
            var objectTypes = await webClient.GetObjectTypesAsync();
            reportProgress?.Invoke(0.2, "Queried CCure ObjectTypes.");
            Logger.Trace(@"CCureConfiguration.FetchAsync {0} ObjectTypes retrieved using CCure web service.", objectTypes?.Count.ToString() ?? "<NULL>");

            // Same key/value shape as the object types: Key is matched against defaultEventTypes
            // and Value becomes the event name.
            var journaltypes = await webClient.GetJournalTypesAsync();
            reportProgress?.Invoke(0.3, "Queried CCure JournalTypes.");
            Logger.Trace(@"CCureConfiguration.FetchAsync {0} JournalTypes retrieved using CCure web service.", journaltypes?.Count.ToString() ?? "<NULL>");

            // Each action carries one or more ActionTypeFullNames and optional ActionProperties;
            // its TargetType property is what ties it to an object type further down.
            var actions = await webClient.GetActionsAsync();
            reportProgress?.Invoke(0.4, "Queried CCure Actions.");
            Logger.Trace(@"CCureConfiguration.FetchAsync {0} Actions retrieved using CCure web service.", actions?.Count.ToString() ?? "<NULL>");

            var customEvents = await webClient.QueryObjectsByTypeAsync<CCureObject>("SoftwareHouse.CrossFire.Common.Objects.XFEvent");
            reportProgress?.Invoke(0.5, "Queried CCure Events.");
            Logger.Trace(@"CCureConfiguration.FetchAsync {0} CustomEvents retrieved using CCure web service.", customEvents?.Count.ToString() ?? "<NULL>");

            // Used only as a lookup table for the reader IDs found on doors; reader objects
            // themselves are imported through the worklist below like any other type.
            var ccureAllReaders = await webClient.QueryObjectsByTypeAsync<CCureObject>("SoftwareHouse.NextGen.Common.SecurityObjects.Reader");
            reportProgress?.Invoke(0.6, "Queried CCure Readers.");
            Logger.Trace(@"CCureConfiguration.FetchAsync {0} Readers retrieved using CCure web service.", ccureAllReaders?.Count.ToString() ?? "<NULL>");

            // Built-in mappings for the types the plugin knows how to present. A type listed here
            // is queried for objects even when its mapping is not active. The instances in this
            // list are the ones placed into result.ObjectTypes and changed later.
            var defaultObjectTypes = new List<ObjectTypeMapping>
            {
                new ObjectTypeMapping
                {
                    // The Door category makes ToACMSConfiguration add the forced and held events
                    // to this unit type, and the AccessPoint category on the Reader entry below
                    // marks the units that get placed under doors.
                    ObjectType = @"SoftwareHouse.NextGen.Common.SecurityObjects.Door",
                    Categories = new List<string> { ACMSBuiltInUnitTypeCategories.Door },
                    IconKey = ACMSBuiltInIconKeys.Door,
                    EventTypes = new List<string>
                    {
                        @"SoftwareHouse.NextGen.Common.LogMessageFormats.CardAdmitted",
                        @"SoftwareHouse.NextGen.Common.LogMessageFormats.CardRejected",
                        @"SoftwareHouse.NextGen.Common.LogMessageFormats.DoubleSwipe",
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceActivity",
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceError",
                        @"SoftwareHouse.CrossFire.Common.LogMessageFormats.ObjectChangedState"
                    }
                },
                new ObjectTypeMapping
                {
                    ObjectType = @"SoftwareHouse.NextGen.Common.SecurityObjects.Reader",
                    Categories = new List<string> { ACMSBuiltInUnitTypeCategories.AccessPoint },
                    IconKey = ACMSBuiltInIconKeys.AccessPoint,
                    EventTypes = new List<string>
                    {
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceActivity",
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceError",
                        @"SoftwareHouse.CrossFire.Common.LogMessageFormats.ObjectChangedState"
                    }
                },
                new ObjectTypeMapping
                {
                    ObjectType = @"SoftwareHouse.NextGen.Common.SecurityObjects.Input",
                    IconKey = Constants.Icons.Input_Inactive,
                    EventTypes = new List<string>
                    {
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceActivity",
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceError",
                        @"SoftwareHouse.CrossFire.Common.LogMessageFormats.ObjectChangedState"
                    }
                },
                new ObjectTypeMapping
                {
                    ObjectType = @"SoftwareHouse.NextGen.Common.SecurityObjects.Output",
                    IconKey = Constants.Icons.Output_Inactive,
                    EventTypes = new List<string>
                    {
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceActivity",
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceError",
                        @"SoftwareHouse.CrossFire.Common.LogMessageFormats.ObjectChangedState"
                    }
                },
                new ObjectTypeMapping
                {
                    ObjectType = @"SoftwareHouse.NextGen.Common.SecurityObjects.Controller",
                    IconKey = ACMSBuiltInIconKeys.Controller,
                    EventTypes = new List<string>
                    {
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceActivity",
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceError",
                        @"SoftwareHouse.CrossFire.Common.LogMessageFormats.ObjectChangedState"
                    }
                },
                new ObjectTypeMapping
                {
                    ObjectType = @"SoftwareHouse.NextGen.Common.SecurityObjects.Cluster",
                    IconKey = ACMSBuiltInIconKeys.Controller,
                    EventTypes = new List<string>
                    {
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceActivity",
                        @"SoftwareHouse.NextGen.Common.Shared.DeviceError",
                        @"SoftwareHouse.CrossFire.Common.LogMessageFormats.ObjectChangedState",
                    }
                },
            };

            // Types listed here are skipped by the object worklist and by the parent-type
            // activation below, even though Cluster also has a default mapping above.
            var excludedObjectTypes = new List<string>
            {
                "SoftwareHouse.NextGen.Common.SecurityObjects.Cluster"
            };

            // Built-in commands that start active with a friendly name; any CCure action type not
            // in this list is added inactive and shows its full type name instead.
            var defaultCommandTypes = new List<ActionTypeMapping>
            {
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.LockDoor",
                    ActionName = "Lock"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.UnLockDoor",
                    ActionName = "Unlock"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.MomentaryUnLockDoor",
                    ActionName = "Momentary UnLock"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.ArmInput",
                    ActionName = "Arm"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.DisarmInput",
                    ActionName = "Disarm"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.ShuntInput",
                    ActionName = "Shunt"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.UnshuntInput",
                    ActionName = "Unshunt"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.ActivateOutput",
                    ActionName = "Activate"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.DeactivateOutput",
                    ActionName = "Deactivate"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.PulseOutput",
                    ActionName = "Pulse"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.SlowFlashOutput",
                    ActionName = "Slow Flash"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.MomentarySlowFlashOutput",
                    ActionName = "Momentary Slow Flash"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.FastFlashOutput",
                    ActionName = "Fast Flash"
                },
                new ActionTypeMapping
                {
                    IsActive = true,
                    ActionType = @"SoftwareHouse.NextGen.Common.Actions.MomentaryFastFlash",
                    ActionName = "Momentary Fast Flash"
                },
            };

            // Gives the card events their access-granted and access-denied categories.
            // ObjectChangedState is listed without categories, so it ends up with an empty
            // category list, like an unmatched journal type.
            var defaultEventTypes = new List<EventTypeMapping>
            {
                new EventTypeMapping
                {
                    IsActive = true,
                    EventType = @"SoftwareHouse.NextGen.Common.LogMessageFormats.CardAdmitted",
                    Categories = new List<string> { ACMSBuiltInEventTypeCategories.CredentialHolderAccessGranted }
                },
                new EventTypeMapping
                {
                    IsActive = true,
                    EventType = @"SoftwareHouse.NextGen.Common.LogMessageFormats.CardRejected",
                    Categories = new List<string> { ACMSBuiltInEventTypeCategories.AccessRequest, ACMSBuiltInEventTypeCategories.CredentialHolderAccessDenied }
                },
                new EventTypeMapping
                {
                    IsActive = true,
                    EventType = @"SoftwareHouse.CrossFire.Common.LogMessageFormats.ObjectChangedState",
                },
            };

            // try to match CCure "ActionTypeFullName" with ACAS command-type 
            var order = 0;
            // The order counter runs across every full name of every action, so two actions
            // holding two names and one name produce command types with Order 0, 1 and 2.
            foreach(var action in actions)
            {
                foreach(var type in action.ActionTypeFullNames)
                {
                    // Matching ignores case. On a hit, the default instance itself is completed
                    // and added, so a name that appears twice adds the same object twice, and its
                    // Order ends as the later position.
                    var configuredActionType = defaultCommandTypes.Where(dct => dct.ActionType.Equals(type, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    if(configuredActionType == null) 
                    {
                        configuredActionType = new ActionTypeMapping{
                            ActionType = type,
                            IsActive = false
                        };
                    }
                    // The next four lines fill in gaps so later code can read ActionName, IconKey,
                    // Categories and Properties without null checks; values already set on a
                    // default are kept.
                    configuredActionType.ActionName = string.IsNullOrEmpty(configuredActionType.ActionName) ? type : configuredActionType.ActionName;
                    configuredActionType.IconKey = string.IsNullOrEmpty(configuredActionType.IconKey) ? ACMSBuiltInIconKeys.Command : configuredActionType.IconKey;
                    configuredActionType.Categories = configuredActionType.Categories ?? new List<string>();
                    configuredActionType.Properties = configuredActionType.Properties ?? new Dictionary<string, string>();

                    configuredActionType.Order = order++;

                    result.CommandTypes.Add(configuredActionType);
                }
            }

            // try to match CCure "TypeFullname" with ACAS object-types
            foreach(var objectTypePair in objectTypes)
            {
                // Unknown types get a fresh inactive mapping, which the object worklist below may
                // still activate if objects of that type, or children of it, are found.
                var configuredObjectType = defaultObjectTypes.Where(det => det.ObjectType.Equals(objectTypePair.Key, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if(configuredObjectType == null) 
                {
                    configuredObjectType = new ObjectTypeMapping{
                        ObjectType = objectTypePair.Key,
                        IsActive = false
                    };
                }

                // ObjectName falls back to the CCure display name, and the three collections are
                // made non-null because ProcessTypeInheritance and ToACMSConfiguration use them
                // directly.
                configuredObjectType.ObjectName = string.IsNullOrEmpty(configuredObjectType.ObjectName) ? objectTypePair.Value : configuredObjectType.ObjectName;
                configuredObjectType.Categories = configuredObjectType.Categories ?? new List<string>();
                configuredObjectType.EventTypes = configuredObjectType.EventTypes ?? new List<string>();
                configuredObjectType.Properties = configuredObjectType.Properties ?? new Dictionary<string, string>();
                
                // ActionTypes collects every full name of each action that has at least one active
                // command type and whose TargetType property equals this object type, ignoring
                // case. Because it reads result.CommandTypes, the command loop above must run
                // first. An action without ActionProperties, or without a TargetType entry,
                // matches no type.
                configuredObjectType.ActionTypes = actions
                    .Where(a => a.ActionTypeFullNames.Intersect(result.CommandTypes.Where(c => c.IsActive).Select(c => c.ActionType)).Any() 
                        && a.ActionProperties != null
                        && objectTypePair.Key.Equals(a.ActionProperties.Where(p => p.Key.Equals("TargetType", StringComparison.InvariantCultureIgnoreCase)).Select(p => p.Value).FirstOrDefault(), StringComparison.InvariantCultureIgnoreCase))
                    .SelectMany(a => a.ActionTypeFullNames)
                    .ToList();
                
                result.ObjectTypes.Add(configuredObjectType);
            }

            // try to match CCure "JournalType" with ACAS event-types
            foreach(var eventType in journaltypes)
            {
                // Since every default here is active and unmatched journal types are created
                // active, every CCure journal type ends up active in this loop.
                var configuredEventType = defaultEventTypes.Where(det => det.EventType.Equals(eventType.Key, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if(configuredEventType == null) 
                {
                    configuredEventType = new EventTypeMapping{
                        EventType = eventType.Key,
                        IsActive = true
                    };
                }
                // Unnamed journal types use the CCure display name, and all of them without an
                // icon get the generic event icon.
                configuredEventType.EventName = string.IsNullOrEmpty(configuredEventType.EventName) ? eventType.Value : configuredEventType.EventName;
                configuredEventType.IconKey = string.IsNullOrEmpty(configuredEventType.IconKey) ? @"Event.png" : configuredEventType.IconKey;
                configuredEventType.Categories = configuredEventType.Categories ?? new List<string>();
                configuredEventType.Properties = configuredEventType.Properties ?? new Dictionary<string, string>();

                result.EventTypes.Add(configuredEventType);
            }

            // add each custom event as new event
            foreach(var customEvent in customEvents)
            {
                // The custom event keeps its CCure ObjectID, which ToACMSConfiguration turns into
                // the event type ID; the GUID is carried along as a property.
                var configuredXFEvent = new XFEventMapping
                {
                    IsActive = true,
                    ObjectID = customEvent.ObjectID,
                    ObjectType = customEvent.ClassType,
                    ObjectName = customEvent.Name,
                    IconKey = @"Event.png",
                    Categories = new List<string>(),
                    Properties = new Dictionary<string, string>
                    {
                        {"GUID", customEvent.GUID }
                    }
                };
                result.XFEvents.Add(configuredXFEvent);
            }

            /*
                We will iterate over object types which are active by default or set to active via
                CCure query and determine which objects of that type exist in CCure. All objects will 
                be imported into ACAS, even if there is no special type mapping for it.
            */
            var processedObjectTypes = new List<string>();
            // Worklist loop. Each pass picks the first type that is active or has a default, and
            // is neither processed nor excluded. It queries that type's objects and marks the type
            // processed. Handling objects can activate more types, either an object's own
            // ClassType or its parent's type, which then qualify in a later pass. Every pass adds
            // one type to processedObjectTypes, so the loop runs at most once per object type and
            // ends when none qualifies.
            while(true)
            {
                var queryObjectType = result.ObjectTypes
                    .Where(otm => 
                        (
                            otm.IsActive 
                            || defaultObjectTypes.Any(dot => string.Equals(dot.ObjectType, otm.ObjectType, StringComparison.OrdinalIgnoreCase))
                        )
                        && (!processedObjectTypes.Contains(otm.ObjectType))
                        && (!excludedObjectTypes.Contains(otm.ObjectType)))
                    .FirstOrDefault();
                if(queryObjectType == null) { break; }

                // A query can return objects whose ClassType differs from the queried type; such
                // objects are recorded under their own ClassType.
                var objectsOfType = await webClient.QueryObjectsByTypeAsync<CCureObject>(queryObjectType.ObjectType);
                foreach(var ccureObject in objectsOfType)
                {
                    // The icon comes from the mapping of the type being queried, not from the
                    // object's own ClassType mapping.
                    var configuredObject = new ObjectMapping
                    {
                        IsActive = true,
                        ObjectID = ccureObject.ObjectID,
                        ObjectType = ccureObject.ClassType,
                        ObjectName = ccureObject.Name,
                        IconKey = queryObjectType.IconKey,
                        Properties = new Dictionary<string, string>
                        {
                            {"GUID", ccureObject.GUID }
                        },
                        ParentObjectID = ccureObject.ParentObjectID,
                        ParentClassType = ccureObject.ParentClassType,
                        AttachedReaders = new List<UniqueObject>()
                    };

                    // ShuntTime is copied only when CCure reports it, so the property is absent
                    // rather than empty for other objects.
                    if (ccureObject.HasAdditionalProperty("ShuntTime"))
                    {
                        configuredObject.Properties.Add("ShuntTime", ccureObject.GetAdditionalPropertyValue<string>("ShuntTime"));
                    }

                    // Get Reader by AdditionalProperty
                    Action<string> getReader = (string propertyName) =>
                    {
                        // For each of the four door reader properties below that holds an ID, the
                        // matching fetched reader is added to AttachedReaders. An ID with no
                        // matching reader is dropped, and a reader named by two properties is
                        // added twice. ToACMSConfiguration later uses this list to place readers
                        // under their door.
                        int? readerID = ccureObject.GetAdditionalPropertyValue<int?>(propertyName);
                        if (readerID.HasValue)
                        {
                            var reader = ccureAllReaders.Where(r => r.ObjectID == readerID.Value).FirstOrDefault();

                            if (reader != null)
                            {
                                configuredObject.AttachedReaders.Add(new UniqueObject { ObjectID = reader.ObjectID, ObjectType = reader.ClassType });
                            }
                        }
                    };

                    getReader("InReaderID");
                    getReader("SecondaryInReaderID");
                    getReader("OutReaderID");
                    getReader("SecondaryOutReaderID");

                    // query CCure object type mapping
                    var ccureObjectTypeMapping = result.ObjectTypes
                            .Where(ot => string.Equals(ot.ObjectType, ccureObject.ClassType, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault();

                    // If we have object type and just configured is different then mark it
                    if ( ccureObjectTypeMapping != null ) 
                    {
                        // Seeing an object activates its own type's mapping, so that type becomes
                        // a unit type. When the object's ClassType differs from the queried type,
                        // the queried type is recorded once as a parent. For example, querying
                        // Input and getting objects of type T adds Input to T's
                        // InheritedParentTypes, and ProcessTypeInheritance later copies Input's
                        // actions, categories and event types into T.
                        ccureObjectTypeMapping.IsActive = true;
                        if(!string.Equals(queryObjectType.ObjectType, ccureObjectTypeMapping.ObjectType, StringComparison.OrdinalIgnoreCase)) 
                        {
                            // check if the ObjectType was not already added
                            if(ccureObjectTypeMapping.InheritedParentTypes.All(pt => !string.Equals(pt, queryObjectType.ObjectType, StringComparison.OrdinalIgnoreCase))) 
                            {
                                ccureObjectTypeMapping.InheritedParentTypes.Add(queryObjectType.ObjectType);
                            }
                        }
                    }

                    // might reference a parent object (controller) which also requires configuration
                    if (!string.IsNullOrEmpty(ccureObject.ParentClassType))
                    {
                        // Only an inactive, non-excluded parent type is changed. Activating it
                        // puts it into the worklist, so its objects are imported in a later pass
                        // and the child's parent reference can resolve. It gets the Controller
                        // icon only if it has none.
                        var ccureObjectParentTypeMapping = result.ObjectTypes
                            .Where(ot => 
                                string.Equals(ot.ObjectType, ccureObject.ParentClassType, StringComparison.OrdinalIgnoreCase) 
                                && !ot.IsActive
                                && !excludedObjectTypes.Contains(ot.ObjectType))
                            .FirstOrDefault();
                        if ( ccureObjectParentTypeMapping != null )
                        {
                            ccureObjectParentTypeMapping.IsActive = true;
                            if(string.IsNullOrEmpty(ccureObjectParentTypeMapping.IconKey)) 
                            {
                                ccureObjectParentTypeMapping.IconKey = ACMSBuiltInIconKeys.Controller;
                            }
                        }
                    }

                    // An object returned by more than one type query is kept once, matched by
                    // ObjectID and case-insensitive ObjectType; the first copy wins, including its
                    // icon and attached readers.
                    if(result.Objects.All(o => o.ObjectID != configuredObject.ObjectID || !string.Equals(o.ObjectType, configuredObject.ObjectType, StringComparison.OrdinalIgnoreCase))) 
                    {
                        result.Objects.Add(configuredObject);
                    }
                }
                // The type is marked processed only after all its objects are handled, so the next
                // pass of the loop can see types activated in this one.
                processedObjectTypes.Add(queryObjectType.ObjectType);
            }

            // Inheritance merging must come after the worklist, because InheritedParentTypes is
            // complete only once every qualifying type has been queried.
            reportProgress?.Invoke(0.7, "Processed CCure Object Type mappings.");

            // go over all object types and determine potential inheritance structure
            ProcessTypeInheritance(result);

            reportProgress?.Invoke(0.8, "Processed CCure Object Type inheritance.");
            
            // These dumps only produce output when trace logging is enabled.
            DumpActiveObjects("Commands",result.CommandTypes);
            DumpActiveObjects("EventTypes",result.EventTypes);
            DumpActiveObjects("ObjectTypes",result.ObjectTypes);
            DumpActiveObjects("CustomEvents",result.XFEvents);
            DumpActiveObjects("Objects",result.Objects);
            Logger.Trace($@"CCureConfiguration.FetchAsync END!");

            return result;
        }

        /// <summary>
        /// Called with only config, it visits every object type. Recursive calls pass the shared
        /// processedTypes list and one type name. A type is marked processed before its parents are
        /// visited, so each type is merged once, and a cycle of parent types ends instead of
        /// recursing forever. Parents are resolved first, so with C inheriting B and B inheriting
        /// A, B absorbs A before C absorbs the combined B.
        /// </summary>
        private static void ProcessTypeInheritance(CCureConfiguration config, List<string> processedTypes = null, string currentType = null)
        {
            if (processedTypes == null)
            {
                processedTypes = new List<string>();
            }

            List<ObjectTypeMapping> objectTypesToInspect = new List<ObjectTypeMapping>();

            if(currentType == null)
            {
                objectTypesToInspect.AddRange(config.ObjectTypes);
            }
            else
            {
                // A parent name with no matching mapping gives an empty list, so it is silently
                // ignored.
                var currentObjectType = config.ObjectTypes
                        .Where(ot => string.Equals(ot.ObjectType, currentType,StringComparison.OrdinalIgnoreCase))
                        .FirstOrDefault();
                if(currentObjectType != null) 
                    { objectTypesToInspect.Add(currentObjectType); }
            }
            foreach (var currentObjectTypeMapping in objectTypesToInspect)
            {
                // The case-insensitive check against processedTypes also stops a type already
                // merged through an earlier recursive call from being merged again by the
                // top-level loop.
                if (currentObjectTypeMapping != null && !processedTypes.Any(pt => string.Equals(pt, currentObjectTypeMapping.ObjectType, StringComparison.OrdinalIgnoreCase)))
                {
                    processedTypes.Add(currentObjectTypeMapping.ObjectType);

                    // Recursively process all inherited parents
                    foreach (var parentType in currentObjectTypeMapping.InheritedParentTypes)
                    {
                        // Recursing first makes each parent complete, including its own ancestors,
                        // before its data is copied into this type.
                        ProcessTypeInheritance(config, processedTypes, parentType);
                    }

                    // Now traverse through inherited parents of the ObjectType, so we can gather, actions, categories, etc. from the parent(s)
                    foreach (var parentType in currentObjectTypeMapping.InheritedParentTypes)
                    {
                        var parentObjectTypeMapping = config.ObjectTypes
                            .Where(ot => string.Equals(ot.ObjectType, parentType, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault();

                        // Union drops duplicates and keeps the child's entries first. The child's
                        // own icon wins, and a parent's icon is used only when the child has none,
                        // so with several parents the first one in list order that has an icon
                        // supplies it.
                        if (parentObjectTypeMapping != null)
                        {
                            // Combine actions, categories, and event types from the parent
                            currentObjectTypeMapping.ActionTypes = currentObjectTypeMapping.ActionTypes.Union(parentObjectTypeMapping.ActionTypes).ToList();
                            currentObjectTypeMapping.Categories = currentObjectTypeMapping.Categories.Union(parentObjectTypeMapping.Categories).ToList();
                            currentObjectTypeMapping.EventTypes = currentObjectTypeMapping.EventTypes.Union(parentObjectTypeMapping.EventTypes).ToList();
                            currentObjectTypeMapping.IconKey = string.IsNullOrEmpty(currentObjectTypeMapping.IconKey) ? parentObjectTypeMapping.IconKey : currentObjectTypeMapping.IconKey;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only active mappings produce elements. The elements are added in this order: system
        /// event types, journal event types, custom event types, state types, unit types, command
        /// types, the server type, the server, then units. The units are then placed under doors or
        /// removed, and their parent references are checked.
        /// </summary>
        public ACMSConfiguration ToACMSConfiguration()
        {
            List<ACMSElement> elements = new List<ACMSElement>();

            // The four system event types are added on every call, whatever CCure reported.
            elements.Add(AcSystem.EventTypeServerConnected);
            elements.Add(AcSystem.EventTypeServerDisconnected);
            elements.Add(AcSystem.EventTypeDoorHeld);
            elements.Add(AcSystem.EventTypeDoorForced);

            foreach (var etm in EventTypes)
            {
                if (etm.IsActive) {
                    // Every journal event type also gets the CCure journal category. The
                    // OperatorLogin type is still exported but marked disabled.
                    elements.Add(new ACMSEventType 
                    {
                        Id = EventTypeIdentifier.ToACMSId(etm.EventType),
                        Name = etm.EventName,
                        Properties = etm.Properties?.Select(p => new ACMSProperty(p.Key, p.Value)),
                        Categories = etm.Categories.Union(new []{AcSystem.CategoryCCureJournalEvent.Id}),
                        IconKey = etm.IconKey,
                        IsEnabled = !etm.EventType.Equals("SoftwareHouse.CrossFire.Common.LogMessageFormats.OperatorLogin")
                    });
                }
            }

            // The IDs collected here are added to every active unit type and to the server type
            // below.
            var customEventTypeIds = new List<string>();
            foreach (var ev in XFEvents)
            {
                if (ev.IsActive)
                {
                    // The custom event's ID comes from its CCure ObjectID, not from a type name as
                    // for journal events.
                    var eventTypeId = EventTypeIdentifier.ToACMSId(ev.ObjectID);
                    elements.Add(new ACMSEventType 
                    {
                        Id = eventTypeId,
                        Name = ev.ObjectName,
                        Properties = ev.Properties?.Select(p => new ACMSProperty(p.Key, p.Value)),
                        Categories = ev.Categories.Union(new []{AcSystem.CategoryCCureEventActivated.Id}),
                        IconKey = ev.IconKey
                    });
                    customEventTypeIds.Add(eventTypeId);
                }
            }

            // All state types from StateTypeData are exported; unit types refer to them through
            // their default state type IDs.
            var stateTypes = StateTypeData.GetAllStateTypes();
            elements.AddRange(stateTypes);
            
            foreach (var otm in ObjectTypes)
            {
                if (otm.IsActive) {
                    // Each active unit type accepts its own event types, plus the door forced and
                    // held events if it has the Door category, plus every custom event type.
                    var eventTypeIds = otm.EventTypes?.Select(t => EventTypeIdentifier.ToACMSId(t))?.ToList();
                    if(otm.Categories.Contains(ACMSBuiltInUnitTypeCategories.Door)) 
                    {
                        eventTypeIds.Add(AcSystem.EventTypeDoorForced.Id);
                        eventTypeIds.Add(AcSystem.EventTypeDoorHeld.Id);
                    }
                    eventTypeIds.AddRange(customEventTypeIds);

                    // Only the first inherited parent is used. It chooses the default state types
                    // from UnitTypeData and is exported as a ParentType property; without a
                    // parent, the type's own name is used for the lookup.
                    var parentType = otm.InheritedParentTypes?.FirstOrDefault();
                    var defaultProperties = UnitTypeData.GetDefaultData(parentType ?? otm.ObjectType)?.StateTypeIds;
                    var properties = otm.Properties?.Select(p => new ACMSProperty(p.Key, p.Value)).ToList();
                    if (parentType != null) {
                        properties.Add(new ACMSProperty("ParentType", parentType));
                    }
                    elements.Add(new ACMSUnitType(
                            UnitTypeIdentifier.ToACMSId(otm.ObjectType), 
                            otm.ObjectName, 
                            otm.IconKey, 
                            properties,
                            otm.Categories,
                            defaultProperties,
                            otm.ActionTypes?.Select(t => CommandIdentifier.ToACMSId(t)),
                            eventTypeIds
                        ));
                }
            }

            // Active command types keep the Order given while reading CCure actions, so commands
            // appear in the order CCure listed them.
            foreach (var ctm in CommandTypes)
            {
                if (ctm.IsActive) {
                    elements.Add(new ACMSCommandType 
                    {
                        Id = CommandIdentifier.ToACMSId(ctm.ActionType),
                        Name = ctm.ActionName,
                        Properties = ctm.Properties?.Select(p => new ACMSProperty(p.Key, p.Value)),
                        Categories = ctm.Categories,
                        IconKey = ctm.IconKey,
                        Order = ctm.Order
                    });
                }
            }

            // The server type accepts every active journal event, the four system events and every
            // custom event; Union removes any ID that appears twice.
            var serverEventTypeIds = EventTypes.Where(etm => etm.IsActive).Select(etm => EventTypeIdentifier.ToACMSId(etm.EventType))
                .Union(new []{
                    AcSystem.EventTypeServerConnected.Id,
                    AcSystem.EventTypeServerDisconnected.Id,
                    AcSystem.EventTypeDoorForced.Id,
                    AcSystem.EventTypeDoorHeld.Id
                })
                .Union(customEventTypeIds)
                .ToList();

            // The server type is built from fixed values; its only state types are the connected
            // and disconnected states.
            var ccureServerType = new ACMSServerType(
                AcSystem.ServerTypeId,
                "CCure9000 Server",
                ACMSBuiltInIconKeys.Server,
                Enumerable.Empty<ACMSProperty>(),
                Enumerable.Empty<string>(),
                new []
                    { 
                        StateTypeIdentifier.StateTypeServerConnectedId, 
                        StateTypeIdentifier.StateTypeServerDisconnectedId 
                    },
                Enumerable.Empty<string>(),
                serverEventTypeIds
            );
            elements.Add(ccureServerType);

            // The null-conditional chain gives fixed fallback IDs and names when the plugin
            // instance or its AcSystem is not available.
            var serverId = Plugin.Instance?.AcSystem?.ServerOperationableId ?? "UnknownServerID";
            var serverName = Plugin.Instance?.AcSystem?.ServerName ?? "Unknown Server";
            elements.Add(new ACMSServer(
                serverId, 
                serverName, 
                ACMSBuiltInIconKeys.Server, 
                Enumerable.Empty<ACMSProperty>(),
                AcSystem.ServerTypeId
            ));
            // Holds every unit ID already emitted, starting with the server. It is used to skip
            // duplicate units and, at the end, to decide which parent references are kept.
            var allUnitIds = new HashSet<string>
            {
                serverId
            };

            // Maps a reader's unit ID to the unit ID of the first object that listed it as
            // attached; later objects naming the same reader do not replace that entry.
            var ignoredAttachedReaders = new Dictionary<string, string>();

            foreach (var o in Objects)
            {
                if (o.IsActive)
                {
                    // Unit IDs combine type and CCure ID. The parent ID is built only when both
                    // the parent ID and the parent class type are known; otherwise the unit starts
                    // with no parent.
                    var unitId = UnitIdentifier.ToACMSId(o.ObjectType, o.ObjectID);
                    var unitTypeId = UnitTypeIdentifier.ToACMSId(o.ObjectType);
                    var parentUnitId = o.ParentObjectID.HasValue && !string.IsNullOrEmpty(o.ParentClassType) ? 
                        new UnitIdentifier((int) o.ParentObjectID, o.ParentClassType) : null;
                    var u = new ACMSUnit(
                        unitId,
                        o.ObjectName,
                        o.IconKey,
                        o.Properties?.Select(p => new ACMSProperty(p.Key, p.Value)),
                        unitTypeId,
                        parentUnitId?.ToACMSId()
                    );

                    // A unit whose ID was already emitted is skipped. Because the continue comes
                    // before the reader loop, a skipped duplicate's attached readers are not
                    // recorded.
                    if (allUnitIds.Contains(u.Id))
                    {
                        Logger.Debug($@"Unit already exists. Skipping: {u.Id}");
                        continue;
                    }
                    allUnitIds.Add(u.Id);

                    elements.Add(u);

                    // Finally determine for which units we have to set the parent to the AccessPoint
                    foreach(var reader in o.AttachedReaders) 
                    {
                        if(reader != null) 
                        {
                            var readerId = UnitIdentifier.ToACMSId(reader.ObjectType, reader.ObjectID);
                            if(!ignoredAttachedReaders.ContainsKey(readerId))
                            {
                                ignoredAttachedReaders.Add(readerId, unitId);
                            }
                        }
                    }
                }
            }

            // accessPointUnitTypeIds is a lazy query evaluated again on each use. The ToArray on
            // the unit list is what allows elements to be changed inside the loop.
            var accessPointUnitTypeIds = elements.OfType<ACMSUnitType>().Where(ut => ut.Categories.Contains(ACMSBuiltInUnitTypeCategories.AccessPoint)).Select(ut => ut.Id);
            foreach(var accessPointUnit in elements.OfType<ACMSUnit>().Where(u => accessPointUnitTypeIds.Contains(u.InstanceTypeId)).ToArray())
            {
                // The reader's ID is looked up ignoring case. If no object listed this reader,
                // attachedTo is null, the Contains check below fails, and the reader is removed.
                var attachedTo = ignoredAttachedReaders
                    .Where(r => r.Key.Equals(accessPointUnit.Id, StringComparison.InvariantCultureIgnoreCase))
                    .Select(r => r.Value).FirstOrDefault();
                if (allUnitIds.Contains(attachedTo))
                {
                    // The reader is placed under the door that referenced it, replacing the parent
                    // it had in CCure.
                    accessPointUnit.ParentUnitId = attachedTo;
                }
                else
                {
                    Logger.Debug(@"An Reader was found that is not associated to a Door in CCure. The reader will be removed from the configuration. Reader: {0} ({1})", accessPointUnit.Name, accessPointUnit.Id);
                    // The reader unit is dropped. Units that pointed to it are moved to the
                    // reader's own former parent, which may itself be null or be cleared by the
                    // final check.
                    elements.Remove(accessPointUnit);
                    // find UI device children using removed accesspoint, update their parent to the parent of the removed accesspoint
                    foreach (var unit in elements.OfType<ACMSUnit>().Where(u => string.Equals(u.ParentUnitId, accessPointUnit.Id, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        unit.ParentUnitId = accessPointUnit.ParentUnitId;
                    }
                }
            }

            // verify each ACMSUnit that ParentUnitId exists, or remove
            foreach (var u in elements.OfType<ACMSUnit>())
            {
                // Any parent ID not in allUnitIds, including null, leaves the unit without a
                // parent, which makes it top-level.
                if (!allUnitIds.Contains(u.ParentUnitId)) u.ParentUnitId = null;
            }

            // The configuration is stamped with the current UTC time.
            return new ACMSConfiguration(
                DateTime.UtcNow,
                elements
            );
        }

        /// <summary>
        /// Writes one trace entry: a header with the active and total counts, then each active
        /// mapping's ToLogFormat text, separated by dashed lines. It does nothing for a null list
        /// or when trace logging is off. The list is enumerated up to three times, and every caller
        /// in this class passes a List.
        /// </summary>
        private static void DumpActiveObjects(string typeName, IEnumerable<Mapping> mappingList)
        {
            if (mappingList == null) return;
            if (Logger.IsTraceEnabled)
            {
                var output = new System.Text.StringBuilder();
                var total = mappingList.Count();
                var active = mappingList.Where(m => m.IsActive).Count();

                output.AppendFormat("List of {0} ({1} active out of {2})", typeName ?? "<NULL>", active, total);
                output.AppendLine();
                foreach (var m in mappingList)
                {
                    if (m.IsActive)
                    {
                        output.AppendLine(@"-------------------------------------------------------------------------------");
                        output.Append(m.ToLogFormat());
                    }
                }
                Logger.Trace(output.ToString());
            }
        }
    }
}
