namespace LibDcAgent
{
	/// <summary>
	/// One line of text received on a pipe, with the id of the thread that read it.
	/// </summary>
	public class PipeTextItem
	{
		public string Text;
		public int ThreadId;

		public PipeTextItem(string text, int threadId)
		{
			Text = text;
			ThreadId = threadId;
		}
	}
}
