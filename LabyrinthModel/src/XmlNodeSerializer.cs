/*
 * Loads and saves node graphs as XML on background threads, opening each named stream through
 * StreamOpener and resolving types with TypeResolver, so both must be set before use. The root
 * element is the node type's name in lowercase: it is written on save and searched for on load.
 */
using System;
using System.Text;
using System.Xml;
using Squared.Game.Serialization;
using Squared.Game.Graph;
using Squared.Game;
using Squared.Task;
using System.IO;

namespace LabyrinthModel {
	public class XmlNodeSerializer : INodeSerializer {
		public Func<string, Stream> StreamOpener;
		public ITypeResolver TypeResolver;

		public Future<T> LoadNode<T> (string name) 
			where T : INode {

			// Reads forward to the first element named after T in lowercase, reads the graph at
			// that point and casts it to T.
			return Future<object>.RunInThread<T>(() => {
				T result = default(T);
				using (var stream = StreamOpener(name))
				using (var reader = XmlReader.Create(stream))
				{
					reader.ReadToDescendant(typeof(T).Name.ToLower());
					result = (T)reader.ReadGraph(TypeResolver);
				}

				return result;
			});
		}

		public SignalFuture SaveNode<T> (string name, T node) 
			where T : INode {

			// CloseOutput makes disposing the writer also close the stream that StreamOpener
			// returned.
			var settings = new XmlWriterSettings() {
				Indent = true,
				Encoding = Encoding.UTF8,
				CloseOutput = true,
				NewLineChars = "\r\n",
				IndentChars = "  "
			};

			return Future<object>.RunInThread(() => {
				using (var stream = StreamOpener(name))
				using (var writer = XmlWriter.Create(stream, settings))
				{
					writer.WriteStartElement(typeof(T).Name.ToLower());
					node.Serialize(new XmlGraphWriter(writer, TypeResolver));
					writer.WriteEndElement();
				}
			});
		}
	}
}
