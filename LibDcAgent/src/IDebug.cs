namespace LibDcAgent
{
	/// <summary>
	/// Diagnostic dump of an object's state for traces.
	/// </summary>
	public interface IDebug
	{
		string Dump();
		void Stub(string param);
	}
}
