/*
 * Shows a variable term by name, colored as global or local, and supplies tooltip documentation
 * from the global item it names.
 */
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.LambdaEnvironment;
using Utilities;

namespace LambdaGUI.LambdaTokens
{
    public class VariableToken : LambdaToken
    {
        public IVariableTerm Term => (IVariableTerm)Element;

        public VariableToken(Page<ICodedTopElement> envPage, IVariableTerm term)
            : base(envPage, term, term.Name, term.IsGlobal ? LambdaColor.GlobalVariable : LambdaColor.Variable)
        {

        }

        public override IMaybe<string> GetDocumentation()
        {
            // Each step may come up empty: the term's full name, the global item found by it, and
            // that item's DocumentationAttribute. Any missing step gives Nothing, so the tooltip
            // then shows only the type.
            return Term.FullName.ToMaybe()
                               .And(globalName =>
                                    EnvPage.EnvManager.Environment.GlobalItems.TryGetValue(globalName.FullName))
                               .And(globalItem => globalItem.Type.Attributes.GetOrNothing<DocumentationAttribute>())
                               .Select(doc => doc.Value);
        }
    }
}
