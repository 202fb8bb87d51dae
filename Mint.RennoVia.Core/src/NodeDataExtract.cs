/*
 * Holds the result of reading one node: its content bytes and the position the next read starts
 * from. Parsers chain reads by feeding NextPosition into the following call.
 */
namespace Mint.RennoVia.Core
{
	internal sealed class NodeDataExtract
	{
		#region Constructors

		internal NodeDataExtract(byte[] data, int position)
		{
			this.NodeData = data;
			this.NextPosition = position;
		}

		#endregion Constructors

		#region Properties

		public int NextPosition
		{ get; private set; }

		public byte[] NodeData
		{ get; private set; }

		#endregion Properties
	}
}
