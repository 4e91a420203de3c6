/*
 * A process-wide registry mapping an operation name to a callback, so code can trigger a named
 * action without a reference to its owner. SecsGemDataUtil.Init subscribes a control-state change
 * for each module, and SystemFunctions invokes it.
 */
using System;
using System.Collections.Concurrent;

namespace SecsGem.Core.Operation
{
    public static class OperationDefine
    {
        public const string ChangeControlState = "_OP_CHANGE_CONTROL_STATE";
    }

    public static class InnerOperation
    {
        private static readonly ConcurrentDictionary<string, Func<string, object[], bool>> _operations = new ConcurrentDictionary<string, Func<string, object[], bool>>();

        /// <summary>
        /// Subscribing under the same name again replaces the earlier callback.
        /// </summary>
        public static void Subscribe(string name, Func<string, object[], bool> operation) => _operations[name] = operation;

        /// <summary>
        /// Returns false when nothing is subscribed under name; otherwise returns the callback's
        /// own result. The callback receives the name it was called by.
        /// </summary>
        public static bool DoOperation(string name, object[] args) => _operations.TryGetValue(name, out var operation) && operation(name, args);
    }
}
