/*
 * Sends each ChromeSend message from one Window to the handler registered under that exact message
 * string, or to the Unhandled event when none matches. The constructor hooks the window's event
 * and Dispose unhooks it and empties the table.
 */
using System;
using System.Collections.Generic;

namespace Berkelium.Managed {
    public class ChromeSendListener : IDisposable {
        public event ChromeSendHandler Unhandled;

        public readonly Window Window;

        public Dictionary<String, ChromeSendHandler> RegisteredHandlers;

        public ChromeSendListener (Window window) {
            RegisteredHandlers = new Dictionary<string, ChromeSendHandler>();

            Window = window;
            Window.ChromeSend += GlobalHandler;
        }

        public void Dispose () {
            RegisteredHandlers.Clear();
            Window.ChromeSend -= GlobalHandler;
        }

        /// <summary>
        /// The lookup is an exact dictionary match on the message string; Unhandled is raised only
        /// when no entry exists.
        /// </summary>
        protected void GlobalHandler (Window window, String msg, String[] args) {
            ChromeSendHandler handler;
            if (RegisteredHandlers.TryGetValue(msg, out handler)) {
                handler(window, msg, args);
            } else if (Unhandled != null) {
                Unhandled(window, msg, args);
            }
        }

        public void Register (String msg, ChromeSendHandler handler) {
            // Assigning through the indexer means a second registration for the same message
            // replaces the first.
            RegisteredHandlers[msg] = handler;
        }

        public void Register (String msg, Action<String[]> handler) {
            // Wraps the shorter delegate so it is stored in the same table, dropping the window
            // and message arguments.
            Register(msg, (w, m, a) => { handler(a); });
        }

        public void Register (String msg, Action handler) {
            Register(msg, (w, m, a) => { handler(); });
        }

        public void Unregister (String msg) {
            RegisteredHandlers.Remove(msg);
        }
    }
}
