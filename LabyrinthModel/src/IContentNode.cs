/*
 * Declares the content contracts: a node is initialized with a content root and then loads its
 * assets by iterating LoadContent against an IContentLoader, which returns one future per asset;
 * serializers load and save named nodes as futures.
 */
using System.Collections.Generic;
using Squared.Game;
using Squared.Game.Graph;
using Squared.Task;

namespace LabyrinthModel {
	public delegate string PathResolver (string path);

	public interface IContentNode : INode, INamedObject {
		void Initialize (string contentRoot);
		System.Collections.Generic.IEnumerator<object> LoadContent (IContentLoader contentLoader);
	}

	public interface IContentLoader {
		Future<T> LoadContent<T> (string assetName);
	}

	public interface INodeSerializer {
		Future<T> LoadNode<T> (string name) where T : INode;
		SignalFuture SaveNode<T> (string name, T node) where T : INode;
	}
}
