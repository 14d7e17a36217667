/*
 * Run data passed to scripts: a continue flag that starts true, the caller's context object and
 * the owning script runner; Assign copies all three.
 */
namespace Utils.Scripting
{
	public class ScriptRunDataBase
	{
		public bool continueExecution;
		public object contextData;
		public AppScriptCustomize self;

		public ScriptRunDataBase(object contextData)
		{
			continueExecution = true;
			this.contextData = contextData;
		}
		
		public virtual void Assign(ScriptRunDataBase rhs)
		{
			continueExecution = rhs.continueExecution;
			contextData = rhs.contextData;
			self = rhs.self;
		}
	}
}
