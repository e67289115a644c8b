// Stand-in for Berkelium's managed wrapper (Berkelium.Managed): renders and runs no page; Send raises ChromeSend as the page would.
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Berkelium.Managed {
    public delegate void ChromeSendHandler (Window window, string message, string[] args);

    public enum MouseButton {
        Left, Middle, Right
    }

    public static class BerkeliumSharp {
        public static void Init (string dataPath) {
        }

        public static void Update () {
        }

        public static void Destroy () {
        }
    }

    public class Context : IDisposable {
        public readonly Dictionary<string, ProtocolHandler> Handlers = new Dictionary<string, ProtocolHandler>();

        public static Context Create () {
            return new Context();
        }

        public void Dispose () {
            Handlers.Clear();
        }
    }

    public abstract class ProtocolHandler : IDisposable {
        public readonly Context Context;
        public readonly string Scheme;

        protected ProtocolHandler (Context context, string scheme) {
            Context = context;
            Scheme = scheme;
            context.Handlers[scheme] = this;
        }

        protected abstract bool HandleRequest (string url, ref byte[] responseBody, ref string[] responseHeaders);

        public byte[] Request (string url) {
            byte[] body = null;
            string[] headers = null;
            return HandleRequest(url, ref body, ref headers) ? body : null;
        }

        public void Dispose () {
            Context.Handlers.Remove(Scheme);
        }
    }

    public static class FileProtocolHandler {
        public static string AutoSelectMimeType (string path) {
            return System.Web.MimeMapping.GetMimeMapping(path);
        }
    }

    public class Window : IDisposable {
        public readonly Context Context;
        public readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        public object Lock;
        public int Width, Height;
        public bool Focused;
        public byte[] Page;

        public event ChromeSendHandler ChromeSend;
        public event Action<Window, string, string, int> ConsoleMessage;
        public event Action<Window, string> TooltipChanged;

        public Window (Context context) {
            Context = context;
        }

        // Delivers a message as the page's chrome.send(message, args) would.
        public void Send (string message, params string[] args) {
            if (ChromeSend != null)
                ChromeSend(this, message, args);
        }

        // Fetches the page through the context's protocol handler for its scheme, as the browser would.
        public void NavigateTo (string url) {
            ProtocolHandler handler;
            Page = Context.Handlers.TryGetValue(new Uri(url).Scheme, out handler) ? handler.Request(url) : null;
        }

        public void Resize (int width, int height) {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The script and its arguments are ignored; no page runs, so nothing comes back through
        /// ChromeSend.
        /// </summary>
        public void ExecuteJavascript (string js, params object[] args) {
        }

        public void Focus () {
            Focused = true;
        }

        public void Unfocus () {
            Focused = false;
        }

        public void MouseMoved (int x, int y) {
        }

        public void MouseButton (MouseButton button, bool down) {
        }

        public void MouseWheel (int dx, int dy) {
        }

        public virtual void Dispose () {
        }
    }

    public class TextureBackedWindow : Window {
        public new readonly ChromeSendListener ChromeSend;
        public Texture2D Texture;
        public readonly List<KeyValuePair<Texture2D, Point>> RenderList = new List<KeyValuePair<Texture2D, Point>>();

        public TextureBackedWindow (Context context, GraphicsDevice device)
            : base(context) {
            ChromeSend = new ChromeSendListener(this);
        }

        public void Cleanup () {
        }

        public override void Dispose () {
            ChromeSend.Dispose();
        }
    }
}
