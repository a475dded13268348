/*
 * Renders the plugin, configuration and data-model types as fixed-width, human-readable multi-line
 * text, with one ToPrint extension overload per type. Each overload builds its block in a
 * StringBuilder: a labelled header line comes first, followed by aligned field lines. Composite
 * types call the overloads of their children, and most of them put a line of 79 hyphens before
 * each child block, so nested output reads as a tree. Types in a hierarchy print their own fields
 * first and then hand off to the overload of the type they are cast to. Password values are masked
 * rather than printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calbevia.ACMServer.Plugins {
    public static class ACMSPrintExtensions {
        /// <summary>
        /// Prints a configured plugin definition's identity fields. The trailing plugin list comes
        /// from each element's own ToString, not from nested ToPrint blocks.
        /// </summary>
        public static string ToPrint(this ACMSConfigPluginDefinition ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSConfigPluginDefinition Id           : {0}", ifo.Id));
            sb.AppendLine(String.Format("                           Name         : {0}", ifo.Name));
            sb.AppendLine(String.Format("                           Manufacturer : {0}", ifo.Manufacturer));
            sb.AppendLine(String.Format("                           HostName     : {0}", ifo.HostName));
            sb.AppendLine(String.Format("                           Version      : {0}", ifo.Version));
            // Plugin ids are joined by a comma with no space. A null Plugins collection prints an
            // empty value.
            sb.AppendLine(String.Format("                           Plugin Ids   : {0}", String.Join(",", ifo.Plugins ?? Enumerable.Empty<ACMSPluginBase>())));

            return sb.ToString();
        }

        /// <summary>
        /// Prints the server connection settings and then each configured plugin definition as its
        /// own nested block, so the output grows with the number of plugins.
        /// </summary>
        public static string ToPrint(this ACMSConfigServer ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSConfigServer HostName           : {0}", ifo.HostName));
            sb.AppendLine(String.Format("                 Uri                : {0}", ifo.Uri));
            sb.AppendLine(String.Format("                 UseSSL             : {0}", ifo.UseSSL));
            // Addresses are joined with ", ". A null list prints as an empty value.
            sb.AppendLine(String.Format("                 Addresses          : {0}", String.Join(", ", ifo.Addresses ?? Enumerable.Empty<String>())));
            sb.AppendLine(String.Format("                 Port               : {0}", ifo.Port));
            sb.AppendLine(String.Format("                 IsNetworkReachable : {0}", ifo.IsNetworkReachable));
            sb.AppendLine(String.Format("                 Username           : {0}", ifo.Username));
            // The stored password is never read. Eight asterisks are printed whatever its value,
            // so text built from this method does not carry it.
            sb.AppendLine(String.Format("                 Password           : {0}", "********"));
            sb.AppendLine(String.Format("                 Plugins            : "));
            foreach (ACMSConfigPluginDefinition plugin in ifo.Plugins) {
                // 79 hyphens separate each plugin definition block from the header or from the
                // previous block.
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(plugin.ToPrint());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Unlike the configured definition, this overload prints plugin ids one per line, each
        /// taken from the plugin's ToString.
        /// </summary>
        public static string ToPrint(this ACMSPluginDefinition ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMServerPluginDefinition Id           : {0}", ifo.Id));
            sb.AppendLine(String.Format("                          Name         : {0}", ifo.Name));
            sb.AppendLine(String.Format("                          Manufacturer : {0}", ifo.Manufacturer));
            sb.AppendLine(String.Format("                          Version      : {0}", ifo.Version));
            // Count() walks Plugins once and the loop below walks it again, so a lazily produced
            // sequence is evaluated twice.
            sb.AppendLine(String.Format("                          Nb Of Plugins: {0}", ifo.Plugins.Count()));
            sb.Append(String.Format("                          PluginIds    : "));
            int i = 0;
            foreach (ACMSPluginBase plugin in ifo.Plugins) {
                // The post-increment tests the old value, so only the first plugin (i was 0)
                // shares the line with the PluginIds label. With three plugins, the output is the
                // label followed by id1, then id2 and id3 each on an indented line aligned under
                // it. With no plugins, the label line is left without a line break.
                if (i++ == 0) {
                    sb.AppendFormat("{0}", plugin.ToString());
                    sb.AppendLine();
                } else {
                    sb.AppendFormat("                                         {0}", plugin.ToString());
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prints plugin metadata followed by two nested lists: first its property definitions,
        /// then its icons. Each item is set off by a separator line and printed through its own
        /// overload.
        /// </summary>
        public static string ToPrint(this ACMSPlugin ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMServerPlugin Id                : {0}", ifo.Id));
            sb.AppendLine(String.Format("                Name              : {0}", ifo.Name));
            sb.AppendLine(String.Format("                Version           : {0}", ifo.Version));
            sb.AppendLine(String.Format("                Nb Of PropertyDefs: {0}", ifo.PropertyDefinitions.Count()));
            sb.AppendLine(String.Format("                PropertyDefs      : "));
            foreach (ACMSPropertyDefinition propDef in ifo.PropertyDefinitions) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(propDef.ToPrint());
            }
            sb.AppendLine(String.Format("                Nb Of Icons       : {0}", ifo.Icons.Count()));
            sb.AppendLine(String.Format("                Icons             : "));
            foreach (ACMSIcon icon in ifo.Icons) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(icon.ToPrint());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prints the system's capability flags, then every external command as a nested block
        /// after a separator.
        /// </summary>
        public static string ToPrint(this ACMSSystem ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMServerSystem Id                : {0}", ifo.Id));
            sb.AppendLine(String.Format("                Image Override    : {0}", ifo.CredentialHolderImageOverrideEnabled));
            sb.AppendLine(String.Format("                Search Supported  : {0}", ifo.CredentialHolderSearchSupported));
            sb.AppendLine(String.Format("                Nb Of Ext Commands: {0}", ifo.ExternalCommands.Count()));
            sb.AppendLine(String.Format("                Ext Commands      : "));
            foreach (ACMSExternalCommand extCommand in ifo.ExternalCommands) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(extCommand.ToPrint());
            }

            return sb.ToString();
        }

        public static string ToPrint(this ACMSExternalCommand ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSExternalCommand Label     : {0}", ifo.Label));
            sb.AppendLine(String.Format("                    Order     : {0}", ifo.Order));
            sb.AppendLine(String.Format("                    Type      : {0}", ifo.Type));
            sb.AppendLine(String.Format("                    Command   : {0}", ifo.Command));

            return sb.ToString();
        }

        public static string ToPrint(this ACMSIcon ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSIcon Id           : {0}", ifo.Id));
            sb.AppendLine(String.Format("         Key          : {0}", ifo.Key));
            sb.AppendLine(String.Format("         MediaType    : {0}", ifo.MediaType));

            return sb.ToString();
        }

        /// <summary>
        /// Collection overload. A null sequence prints a count of 0 and no entries; otherwise each
        /// icon follows a separator line.
        /// </summary>
        public static string ToPrint(this IEnumerable<ACMSIcon> ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSIcon Count        : {0}", ifo?.Count() ?? 0));
            if (ifo != null) {
                foreach(ACMSIcon icon in ifo) {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(icon.ToPrint());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prints every field of a property definition. ValueTypeProperties may be null, so both
        /// its count and its entries treat null as empty. Each entry goes through the ACMSProperty
        /// overload, which masks password-like values.
        /// </summary>
        public static string ToPrint(this ACMSPropertyDefinition ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSPropertyDefinition Key              : {0}", ifo.Key));
            sb.AppendLine(String.Format("                       DefaultValue     : {0}", ifo.DefaultValue));
            sb.AppendLine(String.Format("                       DisplayName      : {0}", ifo.DisplayName));
            sb.AppendLine(String.Format("                       Importance       : {0}", ifo.Importance));
            sb.AppendLine(String.Format("                       RequireReconnect : {0}", ifo.RequireReconnect));
            sb.AppendLine(String.Format("                       ToolTip          : {0}", ifo.ToolTip));
            sb.AppendLine(String.Format("                       ValueType        : {0}", ifo.ValueType));
            sb.AppendLine(String.Format("                       ValueTypeProps Nb: {0}", ifo.ValueTypeProperties?.Count() ?? 0));
            sb.AppendLine(String.Format("                       ValueTypeProps   : "));
            if (ifo.ValueTypeProperties != null) {
                foreach (ACMSProperty prop in ifo.ValueTypeProperties) {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(prop.ToPrint());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Three-field summary of a property validation outcome, printed as given.
        /// </summary>
        public static string ToPrint(this ACMSPropertyValidationResult ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSPropertyValidationResult ValidateOK            : {0}", ifo.ValidatedOk));
            sb.AppendLine(String.Format("                             FirstErrorPropertyKey : {0}", ifo.FirstErrorPropertyKey));
            sb.AppendLine(String.Format("                             ErrorText             : {0}", ifo.ErrorText));

            return sb.ToString();
        }

        public static string ToPrint(this ACMSCredentialHolderSearchResult ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSCredentialHolderSearchResult Id            : {0}", ifo.Id));
            sb.AppendLine(String.Format("                                 Name          : {0}", ifo.Name));
            // Roles are separated by ", ". A null role list prints as empty.
            sb.AppendLine(String.Format("                                 Roles         : {0}", String.Join(", ", ifo.CredentialHolderRoles ?? Enumerable.Empty<string>())));

            return sb.ToString();
        }

        /// <summary>
        /// Prints whether the search result is partial and how many hits it has, then each hit as a
        /// nested block. SearchResults is enumerated once to count and again to print.
        /// </summary>
        public static string ToPrint(this ACMSCredentialHolderSearchResults ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSCredentialHolderSearchResults Partial      : {0}", ifo.PartialResult));
            sb.AppendLine(String.Format("                                  Count        : {0}", ifo.SearchResults.Count()));
            sb.AppendLine(String.Format("                                  Results      :"));
            foreach (ACMSCredentialHolderSearchResult CHsr in ifo.SearchResults) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(CHsr.ToPrint());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prints a credential holder's identity, picture key and roles, then each property through
        /// the ACMSProperty overload, so password-like property values stay masked.
        /// </summary>
        public static string ToPrint(this ACMSCredentialHolder ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMServerCredentialHolder Id            : {0}", ifo.Id));
            sb.AppendLine(String.Format("                          Name          : {0}", ifo.Name));
            sb.AppendLine(String.Format("                          Image Key     : {0}", ifo.PictureKey));
            sb.AppendLine(String.Format("                          Roles         : {0}", String.Join(", ", ifo.CredentialHolderRoles ?? Enumerable.Empty<string>())));
            sb.AppendLine("                          Properties    : ");
            foreach (ACMSProperty property in ifo.Properties) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(property.ToPrint());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Property list. A null sequence prints a count of 0; otherwise each property follows a
        /// separator line.
        /// </summary>
        public static string ToPrint(this IEnumerable<ACMSProperty> ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("Properties              Count                     : {0}", ifo?.Count() ?? 0));
            if (ifo != null) {
                foreach (ACMSProperty prop in ifo) {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(prop.ToPrint());
                }
            }

            return sb.ToString();
        }

        public static string ToPrint(this ACMSProperty ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSProperty            Key                       : {0}", ifo.Key));
            // A key that contains "password" anywhere, in any letter case, hides the value. For
            // key "UserPassword" or "PASSWORD" the line reads eight asterisks, while key "User"
            // prints its value unchanged.
            sb.AppendLine(String.Format("                        Value                     : {0}", ifo.Key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ? "********": ifo.Value));

            return sb.ToString();
        }
        /// <summary>
        /// State list, with the same shape as the property list. Each state is printed in full,
        /// including its properties.
        /// </summary>
        public static string ToPrint(this IEnumerable<ACMSState> ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("States                  Count                     : {0}", ifo?.Count() ?? 0));
            if (ifo != null) {
                foreach (ACMSState state in ifo) {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(state.ToPrint());
                }
            }

            return sb.ToString();
        }

        public static string ToPrint(this ACMSState ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSState               OperationableInstanceId   : {0}", ifo.OperationableInstanceId));
            sb.AppendLine(String.Format("                        IconKey                   : {0}", ifo.IconKey));
            // Null StateTypeIds prints an empty value; otherwise the ids are joined with ", ".
            sb.AppendLine(String.Format("                        StateTypeIds              : {0}", ifo.StateTypeIds != null ? String.Join(", ", ifo.StateTypeIds ?? Enumerable.Empty<string>()) : string.Empty ));
            
            sb.AppendLine(String.Format("                        Properties                : "));
            if (ifo.Properties != null) {
                foreach (ACMSProperty prop in ifo.Properties) {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(prop.ToPrint());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Event list. A null sequence prints a count of 0, and each event is printed through the
        /// single-event overload.
        /// </summary>
        public static string ToPrint(this IEnumerable<ACMSEvent> ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("Events                  Count                     : {0}", ifo?.Count() ?? 0));
            if (ifo != null) {
                foreach (ACMSEvent evnt in ifo) {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(evnt.ToPrint());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Alarm list, with the same null handling as the event list.
        /// </summary>
        public static string ToPrint(this IEnumerable<ACMSAlarm> ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("Alarms                  Count                     : {0}", ifo?.Count() ?? 0));
            if (ifo != null) {
                foreach (ACMSAlarm alarm in ifo) {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(alarm.ToPrint());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Credential holder list. Null prints a count of 0, and each holder is printed with its
        /// properties.
        /// </summary>
        public static string ToPrint(this IEnumerable<ACMSCredentialHolder> ch) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("CredentialHolder        Count                     : {0}", ch?.Count() ?? 0));
            if (ch != null) {
                foreach (ACMSCredentialHolder credH in ch) {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(credH.ToPrint());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prints an event's ids, timestamp, message and reason. The related credential holder and
        /// element ids are joined with ", ", and null lists print empty. The event's properties
        /// follow, masked where needed by the ACMSProperty overload.
        /// </summary>
        public static string ToPrint(this ACMSEvent ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSEvent               Id                        : {0}", ifo.Id));
            sb.AppendLine(String.Format("                        EventTypeId               : {0}", ifo.EventTypeId));
            sb.AppendLine(String.Format("                        SrcOperationableInstanceId: {0}", ifo.SourceOperationableInstanceId));
            sb.AppendLine(String.Format("                        TimeStamp                 : {0}", ifo.LocalTimeStamp));
            sb.AppendLine(String.Format("                        Message                   : {0}", ifo.Message));
            sb.AppendLine(String.Format("                        Reason                    : {0}", ifo.Reason));
            sb.AppendLine(String.Format("                        RelatedCredentialHolderIds: {0}", ifo.RelatedCredentialHolderIds != null ? String.Join(", ", ifo.RelatedCredentialHolderIds ?? Enumerable.Empty<string>()) : string.Empty));
            sb.AppendLine(String.Format("                        RelatedElementIds         : {0}", ifo.RelatedElementIds != null ? String.Join(", ", ifo.RelatedElementIds ?? Enumerable.Empty<string>()) : string.Empty));
            sb.AppendLine(String.Format("                        Properties                : "));
            if (ifo.Properties != null) {
                foreach (ACMSProperty prop in ifo.Properties) {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(prop.ToPrint());
                }
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// Only the id and the external event type id are printed, the latter under the label
        /// EventTypeId.
        /// </summary>
        public static string ToPrint(this ACMSAlarm ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSAlarm               Id                        : {0}", ifo.Id));
            sb.AppendLine(String.Format("                        EventTypeId               : {0}", ifo.ExternalEventTypeId));

            return sb.ToString();
        }

        /// <summary>
        /// Base block of the element hierarchy. The Id is printed under the label Key. Properties
        /// are appended directly after the label with no separator lines, and a null Properties
        /// prints nothing below the label.
        /// </summary>
        public static string ToPrint(this ACMSElement ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSElement             Key                       : {0}", ifo.Id));
            sb.AppendLine(String.Format("                        Name                      : {0}", ifo.Name));
            sb.AppendLine(String.Format("                        IconKey                   : {0}", ifo.IconKey));
            sb.AppendLine(String.Format("                        Properties                : "));
            foreach (ACMSProperty property in ifo.Properties ?? Enumerable.Empty<ACMSProperty>()) {
                sb.Append(property.ToPrint());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prints the instance type id, then the element fields.
        /// </summary>
        public static string ToPrint(this ACMSInstance ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSInstance            InstanceTypeId            : {0}", ifo.InstanceTypeId));
            // Extension methods bind on the static type, so this cast makes the call resolve to
            // the ACMSElement overload. Calling ToPrint on ifo directly would pick this same
            // overload and recurse without end.
            sb.Append(((ACMSElement)ifo).ToPrint());

            return sb.ToString();
        }

        /// <summary>
        /// Prints the unsupported command type ids (null prints empty), then the instance and
        /// element fields reached through the cast to ACMSInstance.
        /// </summary>
        public static string ToPrint(this ACMSOperationableInstance ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSOperationabInstance UnsupportedCommandTypeIds : {0}", String.Join(", ", ifo.UnsupportedCommandTypeIds ?? Enumerable.Empty<String>())));
            sb.Append(((ACMSInstance)ifo).ToPrint());

            return sb.ToString();
        }

        /// <summary>
        /// A server adds only its header line. The full output order is UnsupportedCommandTypeIds,
        /// InstanceTypeId, and then the element fields.
        /// </summary>
        public static string ToPrint(this ACMSServer ifo) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ACMSServer");
            sb.Append(((ACMSOperationableInstance)ifo).ToPrint());

            return sb.ToString();
        }
        /// <summary>
        /// Prints the parent unit id, then the operationable-instance, instance and element fields
        /// in that order.
        /// </summary>
        public static string ToPrint(this ACMSUnit ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSUnit                ParentUnitId              : {0}", ifo.ParentUnitId));
            sb.Append(((ACMSOperationableInstance)ifo).ToPrint());

            return sb.ToString();
        }

        /// <summary>
        /// Base of the type hierarchy. Prints the categories (null prints empty), then the element
        /// fields through the ACMSElement overload.
        /// </summary>
        public static string ToPrint(this ACMSType ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSType                Categories                : {0}", String.Join(", ", ifo.Categories ?? Enumerable.Empty<String>())));
            sb.Append(((ACMSElement)ifo).ToPrint());

            return sb.ToString();
        }

        /// <summary>
        /// Order is printed before the ACMSType block, which itself ends with the element fields.
        /// </summary>
        public static string ToPrint(this ACMSCommandType ifo){
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSCommandType         Order                     : {0}", ifo.Order));
            sb.Append(((ACMSType)ifo).ToPrint());

            return sb.ToString();
        }

        /// <summary>
        /// Event types add only a header line before the shared ACMSType block.
        /// </summary>
        public static string ToPrint(this ACMSEventType ifo) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ACMSEventType");
            sb.Append(((ACMSType)ifo).ToPrint());

            return sb.ToString();
        }

        /// <summary>
        /// Same layout as the event type overload, with its own header line.
        /// </summary>
        public static string ToPrint(this ACMSStateType ifo) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ACMSStateType");
            sb.Append(((ACMSType)ifo).ToPrint());

            return sb.ToString();
        }
        
        /// <summary>
        /// Lists the command, event and state type ids a type supports, with each null list
        /// printing empty. The categories and element fields follow through the ACMSType overload.
        /// </summary>
        public static string ToPrint(this ACMSOperationableType ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSOperationableType   CommandTypeIds            : {0}", String.Join(", ", ifo.CommandTypeIds ?? Enumerable.Empty<String>())));
            sb.AppendLine(String.Format("                        EventTypeIds              : {0}", String.Join(", ", ifo.EventTypeIds ?? Enumerable.Empty<String>())));
            sb.AppendLine(String.Format("                        StateTypeIds              : {0}", String.Join(", ", ifo.StateTypeIds ?? Enumerable.Empty<String>())));
            sb.Append(((ACMSType)ifo).ToPrint());

            return sb.ToString();
        }

        /// <summary>
        /// Unit types and server types differ only in their header line; both hand off to the
        /// operationable-type overload.
        /// </summary>
        public static string ToPrint(this ACMSUnitType ifo) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ACMSUnitType");
            sb.Append(((ACMSOperationableType)ifo).ToPrint());

            return sb.ToString();
        }

        public static string ToPrint(this ACMSServerType ifo) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ACMSServerType");
            sb.Append(((ACMSOperationableType)ifo).ToPrint());

            return sb.ToString();
        }

        /// <summary>
        /// Prints a whole configuration: the timestamp and an element count first, then the server,
        /// the server type, and each command type, event type, state type, unit type and unit in
        /// that fixed order. Every block comes after a separator line.
        /// </summary>
        public static string ToPrint(this ACMSConfiguration ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("ACMSConfiguration       TimeStamp                 : {0}", ifo.Timestamp));
            // The count covers only the five collections summed here, not Server or ServerType.
            // For example, 3 command types, 2 event types, 4 state types, 5 units and 1 unit type
            // give 15. Each collection is walked once here and again by the loops below.
            sb.AppendLine(String.Format("                        Nb of ACElements          : {0}", ifo.CommandTypes.Count() + ifo.EventTypes.Count() + ifo.StateTypes.Count() + ifo.Units.Count() + ifo.UnitTypes.Count()));
            sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
            sb.Append(ifo.Server.ToPrint());
            sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
            sb.Append(ifo.ServerType.ToPrint());
            foreach (ACMSCommandType ct in ifo.CommandTypes) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(ct.ToPrint());
            }
            foreach(ACMSEventType et in ifo.EventTypes) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(et.ToPrint());
            }
            foreach (ACMSStateType st in ifo.StateTypes) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(st.ToPrint());
            }
            foreach (ACMSUnitType ut in ifo.UnitTypes) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(ut.ToPrint());
            }
            foreach (ACMSUnit unit in ifo.Units) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(unit.ToPrint());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Every section is optional. Progress appears only when ProgressMessage has non-whitespace
        /// text, the error only when ErrorMessage does, and the configuration only when one is
        /// attached. An event with none of these prints just its header line.
        /// </summary>
        public static string ToPrint(this ACMSFetchConfigurationStatusChangedEventArgs ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ACMSFetchConfigurationStatusChangedEventArgs");
            if (!string.IsNullOrWhiteSpace(ifo.ProgressMessage)) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                // Progress is tied to the message check above, so a progress value with a blank
                // message is not printed.
                sb.AppendLine(String.Format("                        Progress                  : {0}", ifo.Progress));
                sb.AppendLine(String.Format("                        ProgressMessage           : {0}", ifo.ProgressMessage));
            }
            if (!string.IsNullOrWhiteSpace(ifo.ErrorMessage)) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.AppendLine(String.Format("                        ErrorMessage              : {0}", ifo.ErrorMessage));
            }
            if (ifo.Configuration != null) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(ifo.Configuration.ToPrint());
            }

            return sb.ToString();
        }
        

        /// <summary>
        /// Same layout as the non-personalized overload, with the user name added to the progress
        /// and error sections.
        /// </summary>
        public static string ToPrint(this ACMSFetchPersonalizedConfigurationStatusChangedEventArgs ifo) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ACMSFetchPersonalizedConfigurationStatusChangedEventArgs");
            if (!string.IsNullOrWhiteSpace(ifo.ProgressMessage)) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.AppendLine(String.Format("                        UserName                  : {0}", ifo.UserName));
                sb.AppendLine(String.Format("                        Progress                  : {0}", ifo.Progress));
                sb.AppendLine(String.Format("                        ProgressMessage           : {0}", ifo.ProgressMessage));
            }
            if (!string.IsNullOrWhiteSpace(ifo.ErrorMessage)) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                // UserName is printed in each section that appears, so it shows twice when both a
                // progress message and an error message are present.
                sb.AppendLine(String.Format("                        UserName                  : {0}", ifo.UserName));
                sb.AppendLine(String.Format("                        ErrorMessage              : {0}", ifo.ErrorMessage));
            }
            if (ifo.Configuration != null) {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(ifo.Configuration.ToPrint());
            }


            return sb.ToString();
        }
    }
}
