using LambdaGUI.Dummy;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using Utilities;

namespace LambdaGUI.LambdaTokens
{
    public partial class StructToken
    {
        /// <summary>
        /// A struct shows "struct" (or "extract" when built with the application that wraps it) and
        /// then one member per line below it.
        /// </summary>
        public StructToken(Page<ICodedTopElement> envPage, IStructTerm structTerm, IApplicationTerm app)
            : base(envPage, (ICodedElement)app ?? structTerm)
        {
            this.Struct = structTerm;
            this.Application = app;
            this.OpenBracketToken = new KeywordToken(envPage, app != null ? "extract" : "struct");
            this.ParamOrigins = new ParameterOrigin(this);
            this.ItemTokens = structTerm.Members.SelectEager(member => new StructMemberToken(envPage, this, member));
            this.SetChildren(this.OpenBracketToken.Unit()
                .And(this.ItemTokens.SelectLazy(member => new LineBreakToken(true, member))));
        }
    }
}
