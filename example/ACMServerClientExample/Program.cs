// A short example of ACMServerClient: signs in to an ACM Server, lists its plug-in definitions and plug-ins, creates a CCure
// system, sets its properties, connects it, fetches its configuration, applies it, reads the states of the doors, unlocks one,
// and searches credential holders, printing each result.
// Arguments: ACM Server URL, ACM Server user and password, then CCure's victorWebService host, port, user and password.
using System;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Client;
using Calbevia.ACMServer.Plugins;

namespace ACMServerClientExample
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Seven arguments are needed, three for the ACM Server and four for CCure; exit code 2
            // reports wrong usage.
            if (args.Length < 7)
            {
                Console.Error.WriteLine("Usage: ACMServerClientExample <acm-server-url> <acm-user> <acm-password> <ccure-host> <ccure-port> <ccure-user> <ccure-password>");
                return 2;
            }

            var client = new ACMServerClient(args[0], args[1], args[2]);

            var definitions = await client.PluginDefinitionsGet(); // the first call signs in
            foreach (var definition in definitions)
            {
                Console.WriteLine(definition.ToPrint());
            }

            // Keeps only the returned items that are ACMSPlugin, which also skips nulls; First
            // throws if there is none.
            var plugin = (await client.PluginsGet()).OfType<ACMSPlugin>().First();
            Console.WriteLine(plugin.ToPrint());
            // Gives the client a resolver that maps this plug-in's id to the plug-in and every
            // other id to null.
            client.GetPluginFunc = id => id == plugin.Id ? plugin : null;

            var systemId = await client.SystemCreate(plugin.Id, Guid.NewGuid());
            // The CCure arguments fill the properties in the order host, port, user, password, and
            // HTTPS is set off as the string "False".
            await client.SystemPostSetProperties(systemId, new[]
                                                           {
                                                               new ACMSProperty("Address", args[3]),
                                                               new ACMSProperty("Port", args[4]),
                                                               new ACMSProperty("UseHttps", "False"),
                                                               new ACMSProperty("Username", args[5]),
                                                               new ACMSProperty("Password", args[6])
                                                           });
            await client.SystemConnect(systemId);
            Console.WriteLine((await client.SystemGetById(systemId)).ToPrint());

            // RunContinuationsAsynchronously keeps the code after the await from running inline on
            // the thread that raises the event.
            var fetched = new TaskCompletionSource<ACMSFetchConfigurationStatusChangedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before the fetch starts, so an early status is not lost. Only a status
            // that carries a configuration or an error message ends the wait; the others are just
            // printed.
            client.OnFetchConfigurationStatusChanged += (sender, status) =>
            {
                Console.WriteLine(status.ToPrint());
                if (status.Configuration != null || !string.IsNullOrEmpty(status.ErrorMessage))
                {
                    // TrySetResult does not throw when later final statuses arrive; only the first
                    // one counts.
                    fetched.TrySetResult(status);
                }
            };
            await client.SystemStartFetchConfiguration(systemId);
            // WaitAsync throws TimeoutException if no final status arrives within two minutes.
            var result = await fetched.Task.WaitAsync(TimeSpan.FromMinutes(2));
            // A final status without a configuration is turned into an exception that carries its
            // error message.
            var configuration = result.Configuration ?? throw new InvalidOperationException(result.ErrorMessage);
            await client.SystemPostApplyConfiguration(systemId, configuration);

            // Door types are those listing the built-in Door category, and doors are the units
            // whose instance type is one of them; the same types supply the command ids used
            // below.
            var doorTypes = configuration.UnitTypes.Where(t => t.Categories.Contains(ACMSBuiltInUnitTypeCategories.Door)).ToList();
            var doors = configuration.Units.Where(u => doorTypes.Any(t => t.Id == u.InstanceTypeId)).ToList();
            Console.WriteLine((await client.SystemPostGetStates(systemId, doors.Select(d => d.Id))).ToPrint());

            var door = doors.First();
            // The unlock command is chosen by the suffix of its id among the door type's command
            // ids; First throws if there is no door or no such command.
            var unlock = doorTypes.First(t => t.Id == door.InstanceTypeId).CommandTypeIds.First(c => c.EndsWith("UnLockDoor"));
            var executed = await client.SystemPostExecuteCommand(systemId, door.Id, unlock);
            Console.WriteLine($"Unlock {door.Name}: executed {executed.Executed} {executed.ErrorMessage}");

            var holders = await client.SystemPostSearchCredentialHolders(systemId, new ACMSSearchCredentialHoldersFilter { SearchString = "", SearchLimit = 10 });
            Console.WriteLine(holders.ToPrint());

            await client.SystemClose(systemId);
            return 0;
        }
    }
}
