using System;
using System.Threading.Tasks;
using VideoOS.CCure9k.Client.Model;
using Xunit;

namespace VideoOS.CCure9k.Client.Tests
{
    public class NotificationTests
    {
        [Fact]
        public async Task AnExecutedActionIsJournaledWithTheNewStateCode()
        {
            await using var host = await VictorWebServiceHost.StartAsync();
            using var client = host.CreateClient();
            // Subscribed before LoginAsync and StartListeningForEventsAsync, so an event raised as
            // soon as listening starts is not missed.
            var journal = Next<CCureJournalEvent>(h => client.OnNotifyJournal += h);
            await client.LoginAsync();
            await client.StartListeningForEventsAsync();
            Assert.True(client.IsConnected);

            await client.ExecuteActionAsync(CCureActionTypes.DoorUnlock, CCureWebClientTests.TargetBody(CCureObjectTypes.Door, 21));

            // The unlock of door 21 must come back as an ObjectChangedState journal entry. It
            // carries the Unlocked state code and names that door as its only message object.
            var notification = (await journal).Notification;
            Assert.Equal(CCureJournalTypes.ObjectChangedState, notification.MessageType);
            Assert.Equal(CCureStateCodes.Unlocked, notification.GetStateCode());
            Assert.Equal("Back Door", notification.GetPrimaryObjectName());
            Assert.Equal(21, Assert.Single(notification.MessageObjects).ObjectID);
        }

        [Fact]
        public async Task APersistedObjectOfASubscribedTypeIsReportedCreated()
        {
            await using var host = await VictorWebServiceHost.StartAsync();
            // Passing the Personnel type subscribes this client to object messages for that type.
            using var client = host.CreateClient(VictorWebServiceHost.Password, CCureObjectTypes.Personnel);
            var message = Next<CCureMessageEvent>(h => client.OnNotifyMessages += h);
            await client.LoginAsync();
            await client.StartListeningForEventsAsync();

            await client.PersistObjectAsync(new CCureActionBody {
                                                                    Type = CCureObjectTypes.Personnel,
                                                                    PropertyNames = new() { "FirstName", "LastName" },
                                                                    PropertyValues = new() { "Ann", "Lee" }
                                                                });

            var created = await message;
            Assert.Equal(CCureNotificationTypes.ObjectCreated, created.NotificationType);
            Assert.Equal("Lee, Ann", created.NotificationDSO.Name);
            Assert.Equal(CCureObjectTypes.Personnel, created.NotificationDSO.ClassType);
        }

        [Fact]
        public async Task AJournalNotificationHandedToTheStandInArrivesReadable()
        {
            await using var host = await VictorWebServiceHost.StartAsync(VictorWebServiceHost.V1);
            using var client = host.CreateClient();
            var journal = Next<CCureJournalEvent>(h => client.OnNotifyJournal += h);
            await client.LoginAsync();
            await client.StartListeningForEventsAsync();

            // The JSON names the door only by class and ObjectID 20 and carries no timestamp.
            await host.HandJournalAsync("{\"MessageType\":\"CardAdmitted\",\"XmlMessage\":\"<LogMessage><Card>123456</Card><AdmitCode>Admitted</AdmitCode>"
                                              + "<Direction>In</Direction><DoorUnused /></LogMessage>\",\"MessageObjects\":[{\"ClassType\":\"" + CCureObjectTypes.Door + "\",\"ObjectID\":20}]}");

            var notification = (await journal).Notification;
            Assert.Equal("123456", notification.GetCards());
            Assert.Equal("Admitted", notification.GetAdmitCode());
            Assert.True(notification.IsDoorUnused());
            // The name and the timestamp are filled in on the way, since the JSON handed in had
            // neither.
            Assert.Equal("Front Door", Assert.Single(notification.MessageObjects).Name);
            Assert.NotNull(notification.TimeStamp);
        }

        [Fact]
        public async Task AListenerThatCannotRegisterIsNotShownConnected()
        {
            await using var host = await VictorWebServiceHost.StartAsync();
            using var client = host.CreateClient();
            await client.LoginAsync();
            await client.StartListeningForEventsAsync();

            host.Refuse = request => request.Path.Value.EndsWith("/signalr/send") ? 500 : null; // the registrations fail
            // A second StartListeningForEventsAsync, with every signalr send refused, must throw.
            await Assert.ThrowsAnyAsync<Exception>(() => client.StartListeningForEventsAsync());
            Assert.False(client.IsConnected); // neither hub is left running, so the keep-alive signs in again
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from running inline on the thread
        /// that raises the event. TrySetResult keeps only the first event and ignores later ones.
        /// WaitAsync throws a TimeoutException after 15 s rather than letting a test hang. The
        /// handler is never removed.
        /// </summary>
        internal static async Task<T> Next<T>(Action<EventHandler<T>> subscribe)
        {
            var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((sender, args) => received.TrySetResult(args));
            return await received.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }
    }
}
