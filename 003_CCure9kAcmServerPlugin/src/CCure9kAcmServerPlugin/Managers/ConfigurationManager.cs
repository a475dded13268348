/*
 * Fetches the CCure configuration for ACM in the background and applies the result. Each fetch
 * runs on its own task with its own temporary web client. It reports progress, errors and the
 * finished configuration through a FetchConfigContext. Running fetches are tracked per user name,
 * so a new fetch for the same user, or an explicit cancel, stops the one already running. Applying
 * a configuration just assigns AcSystem.CurrentConfiguration.
 */
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DNLogging = Calbevia.DotNet.Logging;
using CCure9kAcmServerPlugin.Configuration;
using VideoOS.CCure9k.Client;
using System.Threading;
using System.Collections;

namespace CCure9kAcmServerPlugin.Managers
{
    public class ConfigurationManager : IACMSConfigurationManager
    {
        private AcSystem _system;
        /// <summary>
        /// Running fetches keyed by user name, at most one per user; guarded by locking the
        /// dictionary itself.
        /// </summary>
        private Dictionary<string, FetchConfigContext> _fetchConfigContexts = new Dictionary<string, FetchConfigContext>();

        public ConfigurationManager(AcSystem system)
        {
            _system = system;
        }

        public void ApplyConfiguration(ACMSConfiguration acConfiguration)
        {
            Logger.Trace("AcSystem.ApplyConfiguration()");
            _system.CurrentConfiguration = acConfiguration;
        }

        /// <summary>
        /// Removes the user's context under the lock. Then, outside it, reports cancellation,
        /// signals the token and waits for the task. Waiting outside the lock matters: the fetch's
        /// finally block takes the same lock, so waiting inside it would deadlock. An unknown user
        /// or an already finished task leads to no action.
        /// </summary>
        public void CancelFetchPersonalizedConfiguration(string userName)
        {
            Logger.Trace("AcSystem.CancelFetchConfiguration({0})", userName);
            try
            {
                FetchConfigContext context = null;
                lock (_fetchConfigContexts)
                {
                    if (_fetchConfigContexts.ContainsKey(userName))
                    {
                        context = _fetchConfigContexts[userName];
                        _fetchConfigContexts.Remove(userName);
                    }                    
                }

                if (context?.FetchTask != null && !context.FetchTask.IsCompleted)
                {
                    Logger.Info("AcSystem.CancelFetchConfiguration({0}) - Cancelling task...", userName);

                    context.OnError("FetchConfiguration cancelled.");
                    context.CancellationTokenSource?.Cancel(false);                    
                    // Blocks the caller until the fetch task has finished.
                    context.FetchTask.Wait();
                    
                    Logger.Info("AcSystem.CancelFetchConfiguration({0}) - Cancelled task.", userName);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString(), "AcSystem.CancelFetchPersonalizedConfiguration({0})", userName);
                throw;
            }
        }

        public void CancelFetchConfiguration()
        {
            // Uses the configured username, the same key StartFetchConfiguration registers under.
            CancelFetchPersonalizedConfiguration(_system.Properties.Username);
        }

        /// <summary>
        /// Returns true as soon as the task is scheduled. Login or fetch failures are reported
        /// later through the context's OnError, not through the return value.
        /// </summary>
        public bool StartFetchPersonalizedConfiguration(string userName, string password, string configVersion, DateTime requestStart)
        {
            Logger.Trace("AcSystem.StartFetchPersonalizedConfiguration()");

            FetchConfigContext context;

            try
            {
                context = new FetchConfigContext(_system, true, userName, password, configVersion, requestStart, Logger);
                // The async fetch is waited on inside Task.Run, so it runs on a thread-pool thread
                // and FetchTask completes only when the whole fetch has ended.
                context.FetchTask = Task.Run(() => FetchConfigurationAsync(_system.Properties, context).GetAwaiter().GetResult());
                return true;
            }
            catch (AggregateException ae)
            {
                int counter = 0;
                foreach (Exception ex in ae.InnerExceptions)
                {
                    Logger.Error(ex.ToString(), "AcSystem.StartFetchConfiguration() - Task Aggregate Exception #{0}", counter++);
                }
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString(), "AcSystem.StartFetchConfiguration()");
                throw;
            }
        }

        /// <summary>
        /// Same as the personalized start, but with the connection profile's own credentials and no
        /// configuration version.
        /// </summary>
        public void StartFetchConfiguration(DateTime requestStart)
        {
            Logger.Trace("AcSystem.StartFetchConfiguration()");

            FetchConfigContext context;

            try
            {
                context = new FetchConfigContext(_system, false, _system.Properties.Username, _system.Properties.Password, null, requestStart, Logger);
                context.FetchTask = Task.Run(() => FetchConfigurationAsync(_system.Properties, context).GetAwaiter().GetResult());
            }
            catch (AggregateException ae)
            {
                int counter = 0;
                foreach (Exception ex in ae.InnerExceptions)
                {
                    Logger.Error(ex.ToString(), "AcSystem.StartFetchConfiguration() - Task Aggregate Exception #{0}", counter++);
                }
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString(), "AcSystem.StartFetchConfiguration()");
                throw;
            }
        }

        private async Task FetchConfigurationAsync(SystemProperties properties, FetchConfigContext context)
        {
            Logger.Trace("AcSystem.FetchConfigurationAsync()");

            try
            {
                // Runs before this context is registered, so it cancels the previous fetch for
                // this user, not this one.
                CancelFetchPersonalizedConfiguration(context.Username);
                lock (_fetchConfigContexts)
                {
                    _fetchConfigContexts[context.Username] = context;
                }

                // A separate client logged in with the requesting user's credentials is used,
                // leaving AcSystem's shared connection untouched; it is disposed when the fetch
                // ends.
                using (var ccureWebClient = new CCureWebClient(
                    properties.Address, 
                    context.Username,
                    context.Password, 
                    properties.Port,
                    properties.UseHttps))
                {
                    try
                    {
                        await ccureWebClient.LoginAsync();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.ToString(), "AcSystem.FetchConfigurationAsync() - Login Failed!");
                        context.OnError("Login Failed!" + System.Environment.NewLine + ex.FlattenMessage());
                        // A failed login ends the fetch after OnError; the finally block still
                        // unregisters the context.
                        return;
                    }

                    // Progress runs 0, then the values reported by CCureConfiguration.FetchAsync,
                    // then 0.9 and 1 just before the configuration is handed over.
                    context.OnProgress(0, "Started fetching entities from CCure9k system.");
                    CCureConfiguration ccureConfiguration = await CCureConfiguration.FetchAsync(
                        ccureWebClient,
                        (double percent, string message) =>
                        {
                            context.OnProgress(percent, message);
                        });
                    ACMSConfiguration acConfiguration = ccureConfiguration.ToACMSConfiguration();

                    context.OnProgress(0.9, "Processed CCure Units mappings.");
                    context.OnProgress(1, "Fetching configuration complete.");
                    context.OnConfigReady(acConfiguration);

                    Logger.Info("AcSystem.FetchConfigurationAsync() - Completed successfully.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString(), "AcSystem.FetchConfigurationAsync()");
                // Any other failure is reported through OnError with the flattened message rather
                // than thrown, so the task itself completes normally.
                context.OnError(ex.FlattenMessage());
            }
            finally
            {
                lock (_fetchConfigContexts)
                {
                    // A newer fetch for the same user may have taken this one's place: leave it to be cancelled
                    if (_fetchConfigContexts.TryGetValue(context.Username, out var registered) && registered == context)
                    {
                        _fetchConfigContexts.Remove(context.Username);
                    }
                }
            }
        }

        public void OperationableInstanceEnabledStateChanged(IEnumerable<Tuple<string, bool>> acOperationableInstances)
        {

        }

        public void EventTypeEnabledStateChanged(IEnumerable<Tuple<string, bool>> acEventTypes)
        {

        }

        private static ILog Logger { get; } = LogManager.GetLogger(typeof(ConfigurationManager));
    }
}
