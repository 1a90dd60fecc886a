/*
 * Four ListToken variants that show an application's array operand under a header. "and" and "or"
 * use keyword colour. "+" and "*" pass isOperator as true, which selects operator colour. Each one
 * passes the application as its own element and the array as the item source.
 */
using LambdaGUI.Dummy;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using Utilities;
using static TreeLanguage.Core.TypeChecking.TermGenerator;

namespace LambdaGUI.LambdaTokens
{
    public class AndToken : ListToken
    {
        public AndToken(Page<ICodedTopElement> envPage, IApplicationTerm term, IArrayTerm array) : 
            base(envPage, term, array, "and", false)
        {
        }
    }
    public class OrToken : ListToken
    {
        public OrToken(Page<ICodedTopElement> envPage, IApplicationTerm term, IArrayTerm array) : 
            base(envPage, term, array, "or", false)
        {
        }
    }
    public class SumToken : ListToken
    {
        public SumToken(Page<ICodedTopElement> envPage, IApplicationTerm term, IArrayTerm array) : 
            base(envPage, term, array, "+", true)
        {
        }
    }
    public class MultToken : ListToken
    {
        public MultToken(Page<ICodedTopElement> envPage, IApplicationTerm term, IArrayTerm array) : 
            base(envPage, term, array, "*", true)
        {
        }
    }
}
