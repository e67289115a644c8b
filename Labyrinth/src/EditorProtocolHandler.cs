/*
 * Answers "editor" protocol requests from the embedded browser by URL host. Host "tilesets"
 * renders a tile found by its path at an optional scale. Host "ui" reads a file from a ui folder
 * in the source tree when one was found at construction, or else from ui.zip in the content
 * directory. A stream found either way is copied whole into the response body with a 200 header;
 * any other case answers 404 and returns false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Web;
using Berkelium.Managed;
using ICSharpCode.SharpZipLib.Zip;

namespace Labyrinth
{
	public class EditorProtocolHandler : ProtocolHandler
	{
		public readonly string UiRoot;
		public readonly Editor	Editor;
		public ZipFile	        ResourceArchive;

		public EditorProtocolHandler(Editor editor)
		 : base(editor.BerkeliumContext, "editor")
		{
            string fsPath = Path.Combine(editor.Game.Content.RootDirectory, "ui.zip");

            // Search for ui directory in the source tree.
            if (Directory.Exists(editor.Game.Content.RootDirectory + "/../../../../Content/ui"))
                UiRoot = Path.GetFullPath(editor.Game.Content.RootDirectory + "/../../../../Content/ui");
            else
                UiRoot = null;

            // ResourceArchive is null when ui.zip is absent; otherwise the archive is opened once
            // here and used by later ui requests.
            if (File.Exists(fsPath))
                ResourceArchive = new ZipFile(File.OpenRead(fsPath));
            else
                ResourceArchive = null;

			Editor = editor;
		}

		protected override bool HandleRequest(string url, ref byte[] responseBody, ref string[] responseHeaders)
		{
			var uri = new Uri(url);

			long  length = 0;
			Stream stream = null;
			string mimeType = null;
            switch (uri.Host)
            {
                case "tilesets":
                    string id = HttpUtility.UrlDecode(uri.AbsolutePath).Substring(1).Replace('/', '\\');
                    var tile = Editor.Game.ResolveTile(id);
                    if (tile != null)
                    {
                        var query = HttpUtility.ParseQueryString(uri.Query);
                        // Only the first "scale" value is used, with 1.0 when none is given;
                        // invariant culture means "0.5" parses the same in every locale.
                        string[] scaleStrings = query.GetValues("scale");
                        if (scaleStrings == null) {
                          scaleStrings = new string[] { "1.0" };
                        }
                        float scale = float.Parse(scaleStrings[0], CultureInfo.InvariantCulture);
                        stream = Editor.SaveTileToStream(tile, scale);
                        length = stream.Length;
                    }
                    break;
                case "ui":
			        string resource = uri.AbsolutePath.Substring(1);

                    // If an exception is thrown before a stream is opened, stream stays null and
                    // the request ends as a 404.
                    try
                    {
                        {
                            // The source-tree folder takes precedence over the archive when both
                            // exist.
                            if (UiRoot != null)
                            {
                                resource = resource.Replace('/', Path.DirectorySeparatorChar);
                                string fullPath = Path.GetFullPath(Path.Combine(UiRoot, resource));
                                string rootPath = UiRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                // A root with one trailing separator keeps reads inside UiRoot. A
                                // resource such as "../x" resolves outside it, and a sibling
                                // folder like "ui2" fails the prefix test, so both fall through to
                                // 404.
                                if (fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                                {
				                    stream = File.OpenRead(fullPath);
				                    length = stream.Length;
                                }
			                }
                            else if (ResourceArchive != null)
                            {
                                var entry = ResourceArchive.GetEntry(resource);
                                stream = ResourceArchive.GetInputStream(entry);
                                // The entry's Size gives the byte count that the copy loop below
                                // waits for.
                                length = entry.Size;
                            }

                            mimeType = FileProtocolHandler.AutoSelectMimeType(resource);
                        }
                    }
			        catch
			        {
			        }
                    break;
            }

			if (stream != null)
			{
				// Disposing here closes the file or archive entry stream once its bytes are
				// copied.
				using (stream)
				{
					responseBody = new byte[length];

					// A decompressing stream may return fewer bytes than asked for in one read.
					int read = 0, count;
					// The loop also stops when Read returns 0, so a stream shorter than length
					// leaves the rest of the buffer zeroed.
					while ((read < length) && ((count = stream.Read(responseBody, read, (int)length - read)) > 0))
						read += count;

					// Tile requests never set mimeType, so for them the Content-type value formats
					// as empty.
					responseHeaders = new string[] { 
						"HTTP/1.1 200 OK",
						String.Format("Content-type: {0}", mimeType)
					};

					return true;
				}
			}
			else
			{
				responseHeaders = new string[] { 
					"HTTP/1.1 404 Not Found" 
				};

				return false;
			}
		}
	}
}
