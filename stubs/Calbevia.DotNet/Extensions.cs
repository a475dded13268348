// Stand-in for Calbevia.DotNet.Extensions, the maker's extension methods, which can't be had here.
// Only the members that this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Calbevia.DotNet.Logging;
using Microsoft.AspNet.SignalR.Client;

namespace Calbevia.DotNet.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Logs an exception that nobody expected, with its message, as an error.
        /// </summary>
        public static void LogUnexpectedException(this Exception exception, ILog logger, string message)
        {
            logger?.Error(exception, "{0}", message);
        }

        /// <summary>
        /// The messages of an exception and of its inner exceptions, one a line.
        /// </summary>
        public static string FlattenMessage(this Exception exception)
        {
            var messages = new List<string>();
            for (var current = exception; current != null; current = current.InnerException) {
                if (current is AggregateException aggregate && aggregate.InnerExceptions.Count > 1) {
                    messages.AddRange(aggregate.InnerExceptions.Select(inner => inner.FlattenMessage()));
                    break;
                }

                messages.Add(current.Message);
            }

            return string.Join(Environment.NewLine, messages.Distinct());
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>
        /// Whether two sequences hold equal items in the same order, by the given comparison; two null sequences are equal.
        /// </summary>
        public static bool Equals<T>(this IEnumerable<T> first, IEnumerable<T> second, Func<T, T, bool> equals)
        {
            if (first == null || second == null) {
                return first == null && second == null;
            }

            var left = first.ToList();
            var right = second.ToList();
            return left.Count == right.Count && left.Zip(right, equals).All(same => same);
        }
    }

    public static class MethodInfoExtensions
    {
        /// <summary>
        /// Invokes the method, awaits the task it returns, and gives that task's result (null for a plain Task).
        /// </summary>
        public static async Task<object> InvokeAsync(this MethodInfo method, object target, object[] args)
        {
            object returned;
            try {
                returned = method.Invoke(target, args);
            } catch (TargetInvocationException ex) when (ex.InnerException != null) {
                throw ex.InnerException;
            }

            if (!(returned is Task task)) {
                return returned;
            }

            await task.ConfigureAwait(false);
            return task.GetType().IsGenericType ? task.GetType().GetProperty("Result")?.GetValue(task) : null;
        }
    }

    public static class HubConnectionExtensions
    {
        /// <summary>
        /// Makes a connection that gave up reconnecting (Reconnecting → Disconnected) start again; a deliberate Stop() is left alone.
        /// </summary>
        public static void EnsureReconnecting(this HubConnection connection)
        {
            connection.StateChanged += change => {
                if (change.OldState == ConnectionState.Reconnecting && change.NewState == ConnectionState.Disconnected) {
                    Task.Run(async () => {
                                 await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                                 try {
                                     await connection.Start().ConfigureAwait(false);
                                 } catch (Exception) {
                                     // the owner's own watch (keep-alive, polling) takes over from here
                                 }
                             });
                }
            };
        }
    }
}
