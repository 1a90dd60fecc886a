/*
 * Shows and parses one parameter as its evaluation-mode prefix followed by its name. A missing
 * name is shown as the placeholder "[name]" in keyword colour and marks the token as blank. Blank
 * input parses to a fresh unnamed parameter. Any other input is trimmed, normalised with FixName
 * and compiled.
 */
using System;
using System.Linq;
using LambdaGUI.Dummy;
using TreeLanguage.Core;
using static TreeLanguage.Core.EnvironmentManager;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Parsing;
using Utilities;

namespace LambdaGUI.LambdaTokens
{
    public class ParameterToken : LambdaToken
    {
        public ParameterElement Parameter => (ParameterElement)this.Element;
        public override bool IsBlank => !this.Parameter.Name.HasValue;
        
        public ParameterToken(Page<ICodedTopElement> envPage, ParameterElement parameter) : base(envPage, parameter)
        {
            // The name colour is chosen from whether a name is present: input-parameter colour
            // when named, keyword colour for the placeholder.
            this.SetText($"{parameter.EvaluationModeCode}{parameter.Name.Else("[name]")}", parameter.Name.Select(LambdaColor.InputParameter).Else(LambdaColor.Keyword));
        }
        public override IErrorMonad Parse(string code)
        {
            // Empty or whitespace input clears the name instead of failing, which gives back a
            // blank parameter.
            if (string.IsNullOrWhiteSpace(code))
            {
                return ErrorMonad.Unit(this.EnvPage.Generator.Term.CreateParameter());
            }

            return LambdaCompiler.TryCompileParameter(this.EnvPage.Generator, ParameterElement.FixName(code.Trim()));
        }
    }
}
