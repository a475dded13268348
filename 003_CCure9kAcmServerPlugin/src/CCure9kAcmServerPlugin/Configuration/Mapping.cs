/*
 * Plain configuration records describe how the plugin presents actions, object types, states,
 * events and individual objects. The abstract base holds the activity flag, icon key and free-form
 * properties that every record shares. Each ToLogFormat override turns a record into multi-line
 * text for logging: the base lines come first, then the subclass lines. Each line has the form
 * "Label: value" ending in Environment.NewLine. A null reference is written as "<NULL>", so a
 * missing value can be told apart from an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CCure9kAcmServerPlugin.Configuration
{
    public abstract class Mapping
    {
        public bool IsActive { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public string IconKey { get; set; }

        /// <summary>
        /// Properties prints as "key:value" pairs joined by ", ". For example, {a:"1", b:null}
        /// gives "Properties: a:1, b:&lt;NULL&gt;". An empty dictionary gives "Properties: " with
        /// nothing after it, unlike "&lt;NULL&gt;" for a null dictionary.
        /// </summary>
        public virtual string ToLogFormat()
        {
            return string.Concat(
                "IsActive: " + IsActive + Environment.NewLine,
                "IconKey: " + (IconKey ?? "<NULL>") + Environment.NewLine,
                "Properties: " + (Properties == null ? "<NULL>" : string.Join(", ", Properties.Select(p => (p.Key ?? "<NULL>") + ":" + (p.Value ?? "<NULL>")).ToArray())) + Environment.NewLine);
        }
    }

    public class ActionTypeMapping : Mapping
    {
        public string ActionType { get; set; }
        public string ActionName { get; set; }
        public List<string> Categories { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// The base text is joined onto the first subclass line with +, and the remaining lines are
        /// separate Concat arguments. The result is therefore the base block followed by this
        /// record's lines, in the order written here.
        /// </summary>
        public override string ToLogFormat()
        {
            return string.Concat(
                base.ToLogFormat() +
                "ActionType: " + (ActionType ?? "<NULL>") + Environment.NewLine,
                "ActionName: " + (ActionName ?? "<NULL>") + Environment.NewLine,
                "Order: " + Order.ToString() + Environment.NewLine,
                "Categories: " + (Categories == null ? "<NULL>" : string.Join(", ", Categories.ToArray())) + Environment.NewLine);
        }
    }

    public class ObjectTypeMapping : Mapping
    {
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public List<string> Categories { get; set; }
        public List<string> ActionTypes { get; set; }
        public List<string> EventTypes { get; set; }
        /// <summary>
        /// This getter-only list is created empty with each instance and cannot be replaced.
        /// Callers fill it in place, so the null branch in ToLogFormat is never taken for it.
        /// </summary>
        public List<string> InheritedParentTypes { get; } = new List<string>();

        public override string ToLogFormat()
        {
            return string.Concat(
                base.ToLogFormat() +
                "ObjectName: " + (ObjectName ?? "<NULL>") + Environment.NewLine,
                "ObjectType: " + (ObjectType ?? "<NULL>") + Environment.NewLine,
                "Categories: " + (Categories == null ? "<NULL>" : string.Join(", ", Categories.ToArray())) + Environment.NewLine,
                "ActionTypes: " + (ActionTypes == null ? "<NULL>" : string.Join(", ", ActionTypes.ToArray())) + Environment.NewLine,
                "EventTypes: " + (EventTypes == null ? "<NULL>" : string.Join(", ", EventTypes.ToArray())) + Environment.NewLine,
                "InheritedParentTypes: " + (InheritedParentTypes == null ? "<NULL>" : string.Join(", ", InheritedParentTypes.ToArray())) + Environment.NewLine);
        }
    }

    public class StateTypeMapping : Mapping
    {
        public string StateName { get; set; }
        public string StateType { get; set; }
        public List<string> Categories { get; set; }

        public override string ToLogFormat()
        {
            return string.Concat(
                base.ToLogFormat() +
                "StateType: " + (StateType ?? "<NULL>") + Environment.NewLine,
                "StateName: " + (StateName ?? "<NULL>") + Environment.NewLine,
                "Categories: " + (Categories == null ? "<NULL>" : string.Join(", ", Categories.ToArray())) + Environment.NewLine);
        }
    }

    public class EventTypeMapping : Mapping
    {
        public string EventType { get; set; }
        public string EventName { get; set; }
        public List<string> Categories { get; set; }

        public override string ToLogFormat()
        {
            return string.Concat(
                base.ToLogFormat() +
                "EventType: " + (EventType ?? "<NULL>") + Environment.NewLine,
                "EventName: " + (EventName ?? "<NULL>") + Environment.NewLine,
                "Categories: " + (Categories == null ? "<NULL>" : string.Join(", ", Categories.ToArray())) + Environment.NewLine);
        }
    }

    public class ObjectMapping : Mapping
    {
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public int ObjectID { get; set; }
        /// <summary>
        /// Being nullable, this value can record that an object has no parent, which a plain int
        /// could only express with a sentinel; the log prints "&lt;NULL&gt;" when it is unset.
        /// </summary>
        public int? ParentObjectID { get; set; }
        public string ParentClassType { get; set; }
        /// <summary>
        /// Each reader is logged as "type:id", for example "Reader:12". A null ObjectType shows as
        /// "&lt;NULL&gt;:12".
        /// </summary>
        public List<UniqueObject> AttachedReaders { get; set; }

        public override string ToLogFormat()
        {
            return string.Concat(
                base.ToLogFormat() +
                "ObjectType: " + (ObjectType ?? "<NULL>") + Environment.NewLine,
                "ObjectName: " + (ObjectName ?? "<NULL>") + Environment.NewLine,
                "ObjectID: " + ObjectID.ToString() + Environment.NewLine,
                "ParentObjectID: " + (!ParentObjectID.HasValue ? "<NULL>" : ParentObjectID.Value.ToString()) + Environment.NewLine,
                "ParentClassType: " + (ParentClassType ?? "<NULL>") + Environment.NewLine,
                "AttachedReaders: " + (AttachedReaders == null ? "<NULL>" : string.Join(", ", AttachedReaders.Select(r => (r.ObjectType ?? "<NULL>") + ":" + (r.ObjectID.ToString())).ToArray())) + Environment.NewLine);
        }
    }

    public class XFEventMapping : Mapping
    {
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public int ObjectID { get; set; }
        public List<string> Categories { get; set; }

        public override string ToLogFormat()
        {
            return string.Concat(
                base.ToLogFormat() +
                "ObjectType: " + (ObjectType ?? "<NULL>") + Environment.NewLine,
                "ObjectName: " + (ObjectName ?? "<NULL>") + Environment.NewLine,
                "ObjectID: " + ObjectID.ToString() + Environment.NewLine,
                "Categories: " + (Categories == null ? "<NULL>" : string.Join(", ", Categories.ToArray())) + Environment.NewLine);
        }
    }

    /// <summary>
    /// This is a minimal pair of type name and numeric id that identifies an object, used here for
    /// the readers attached to an ObjectMapping.
    /// </summary>
    public class UniqueObject
    {
        public int ObjectID {get;set;}
        public string ObjectType {get;set;}
    }
}
