/*
 * Checks model helpers of the CCure client with no network involved. It covers how query
 * parameters are written, how extra JSON members are printed, how values are read from a
 * notification's XML, and how journal and object type names map both ways.
 */
using VideoOS.CCure9k.Client.Model;
using Xunit;

namespace VideoOS.CCure9k.Client.Tests
{
    public class ModelRulesTests
    {
        [Fact]
        public void QueryParamsWriteEveryClauseArgumentAndOnlyTheSetValues()
        {
            var query = new CCureQueryParams { TypeFullName = CCureObjectTypes.Door, PageSize = 10 };
            query.AddEqualsClause("Name", "Front Door");
            query.AddEqualsClause("ObjectID", "20");
            query.AddDisplayProperties("Name", "ObjectID");

            var values = query.ToQueryParams();

            // The test expects each equals clause to become a "?" placeholder, with clauses joined
            // by " AND ". The arguments follow in clause order as repeated values under one key.
            Assert.Equal("Name=? AND ObjectID=?", values["WhereClause"]);
            Assert.Equal(new[] { "Front Door", "20" }, values.GetValues("Arguments"));
            Assert.Equal(new[] { "Name", "ObjectID" }, values.GetValues("DisplayProperties"));
            Assert.Equal("10", values["PageSize"]);
            // PageNumber and CountOnly were never set, so they must be absent, and the indexer
            // gives null. An empty query writes nothing at all.
            Assert.Null(values["PageNumber"]);
            Assert.Null(values["CountOnly"]);
            Assert.Empty(new CCureQueryParams().ToQueryParams());
        }

        [Fact]
        public void ToPrintWritesNestedAdditionalProperties()
        {
            // Note, Extra and Tags are not members of CCureObject, so they must be kept as
            // additional properties.
            var door = Newtonsoft.Json.JsonConvert.DeserializeObject<CCureObject>("{\"ObjectID\":20,\"Note\":\"side\",\"Extra\":{\"A\":1},\"Tags\":[1,2]}");

            string printed = door.ToPrint();

            Assert.Contains("Note = side", printed);
            // Nested objects and arrays print as compact JSON, with no spaces.
            Assert.Contains("Extra = {\"A\":1}", printed);
            Assert.Contains("Tags = [1,2]", printed);
        }

        [Fact]
        public void NotificationReadsItsXmlMessage()
        {
            var admitted = new CCureNotification {
                                                     MessageType = "CardAdmitted",
                                                     XmlMessage = "<LogMessage><StateCode>Unlocked</StateCode><Direction>In</Direction>"
                                                                  + "<Cards><Card>123456</Card><Card>654321</Card></Cards><DoorUnused /></LogMessage>"
                                                 };
            Assert.Equal("Unlocked", admitted.GetStateCode());
            Assert.Equal("In", admitted.GetDirection());
            // Several Card elements are joined with ", " in document order.
            Assert.Equal("123456, 654321", admitted.GetCards());
            Assert.True(admitted.IsDoorUnused());

            // The same XML under the CardRejected type gives false. So IsDoorUnused depends on the
            // message type as well as the DoorUnused element.
            var rejected = new CCureNotification { MessageType = CCureJournalTypes.CardRejected, XmlMessage = admitted.XmlMessage };
            Assert.False(rejected.IsDoorUnused());

            // A notification with no XML must give null from the readers rather than throw.
            var empty = new CCureNotification();
            Assert.Null(empty.GetStateCode());
            Assert.Null(empty.GetCards());
        }

        [Fact]
        public void JournalAndObjectTypesMapBothWays()
        {
            Assert.Equal(CCureJournalTypes.CardAdmitted, CCureJournalTypes.GetJournalTypeFull("CardAdmitted"));
            Assert.Equal("CardAdmitted", CCureJournalTypes.GetJournalTypeShort(CCureJournalTypes.CardAdmitted));
            // Names the maps do not know pass through unchanged in both directions.
            Assert.Equal("Unknown.Type", CCureJournalTypes.GetJournalTypeShort("Unknown.Type"));
            Assert.Equal("Unknown", CCureJournalTypes.GetJournalTypeFull("Unknown"));

            Assert.Equal(typeof(CCureDoor), CCureObjectTypes.GetInstanceType(CCureObjectTypes.Door));
            // Unknown full names fall back to the base CCureObject. The base type itself has no
            // full name and maps to null.
            Assert.Equal(typeof(CCureObject), CCureObjectTypes.GetInstanceType("Some.Other.Type"));
            Assert.Equal(CCureObjectTypes.XFEvent, CCureObjectTypes.GetCCureTypeFullName(typeof(CCureXFEvent)));
            Assert.Null(CCureObjectTypes.GetCCureTypeFullName(typeof(CCureObject)));
        }
    }
}
