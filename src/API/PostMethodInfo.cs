/*
 * Wraps a callback taking a string dictionary and runs it either on the thread pool without
 * waiting or directly on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AllaTor.API
{
    internal class PostMethodInfo
    {
        private Func<Dictionary<string, string>, Task>? MethodFunc;
        private bool IsAsyncCall;

        public PostMethodInfo() { }

        public PostMethodInfo(Func<Dictionary<string, string>, Task>? methodFunc)
        {
            this.MethodFunc = methodFunc;
        }

        public PostMethodInfo(Func<Dictionary<string, string>, Task>? methodFunc, bool isAsyncCall)
        {
            this.MethodFunc = methodFunc;
            this.IsAsyncCall = isAsyncCall;
        }

        public void Call(Dictionary<string, string> param)
        {
            // In async mode the task from Task.Run is not kept, so Call returns at once.
            if (this.IsAsyncCall)
            {
                Task.Run(async () =>
                {
                    await this.MethodFunc!(param).ConfigureAwait(false);
                });
            }
            else
            {
                // The returned Task is not awaited, so Call returns once the callback first yields
                // or finishes.
                this.MethodFunc!(param);
            }
        }
    }
}
