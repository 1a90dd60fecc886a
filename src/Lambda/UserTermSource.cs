using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;

namespace LambdaGUI.Lambda
{
	/// <summary>
	/// Singleton, editable term source with precedence 2. The static constructor creates the
	/// instance first because the compiled generator built next is bound to that instance.
	/// </summary>
	public class UserTermSource : ITermSource
	{
		public const int PRECEDENCE = 2;
		public int SourcePrecedence => PRECEDENCE;
		public bool Editable => true;

		public static readonly UserTermSource Instance;

		public static readonly ICodedElementGenerator Generator;

		#region Instance
		private UserTermSource()
		{
		}

		static UserTermSource()
		{
			Instance = new UserTermSource();
			Generator = new CompiledCodedElementGenerator(Instance);
		}
		#endregion
	}
}
