/*
 * Console-only IUIBridge whose block and unblock calls just print a line, for use without a real
 * view.
 */
using System;


namespace TalsaTia
{
	public class DummyUIBridge: IUIBridge
	{
		public static DummyUIBridge Instance { get; } = new DummyUIBridge();


		void IUIBridge.BlockContent()
		{
			Console.WriteLine("Block content");
		}

        void IUIBridge.UnblockContent()
		{
			Console.WriteLine("Unblock content");
		}
    }
}
