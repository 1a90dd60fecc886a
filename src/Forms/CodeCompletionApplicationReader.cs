using LambdaGUI.Edition;

using TreeLanguage.Core;

namespace LambdaGUI.Forms
{
    /// <summary>
    /// Builds a completion entry for Candidate. Application terms are given the application image;
    /// every other term kind gets the code image labelled with Candidate.Label.
    /// </summary>
    public class CodeCompletionApplicationReader : ApplicationReader<CodeCompletionItem>
    {
        private readonly ILambdaTerm Candidate;

        public CodeCompletionApplicationReader(ILambdaTerm candidate)
        {
            Candidate = candidate;
        }

        public override CodeCompletionItem IsApplication(IVariableTerm var)
        {
            // SplitNames picks the one-name or two-name entry form depending on how the variable
            // name splits.
            return LambdaTerm.SplitNames(var, single => TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Application, single, Candidate),
                                              (left, right) => TopElementEditor.Double(TopElementEditor.CodeCompletionImage.Application, left, right, Candidate));
        }

        /// <summary>
        /// The term's own operands are not used; only Candidate decides the entry, so every
        /// non-application kind looks the same in the list.
        /// </summary>
        public override CodeCompletionItem IsConjunction(IArrayTerm array)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsDisjunction(IArrayTerm array)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsDivide(ILambdaTerm lambdaTerm1, ILambdaTerm lambdaTerm2)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsEqual(ILambdaTerm lambdaTerm1, ILambdaTerm lambdaTerm2)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsExtract(IStructTerm str)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsGreaterThan(ILambdaTerm lambdaTerm1, ILambdaTerm lambdaTerm2)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsGreaterThanOrEqualTo(ILambdaTerm lambdaTerm1, ILambdaTerm lambdaTerm2)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsIf(ILambdaTerm lambdaTerm1, ILambdaTerm lambdaTerm2, ILambdaTerm lambdaTerm3)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        /// <summary>
        /// No operands are passed here, and the result again depends only on Candidate.
        /// </summary>
        public override CodeCompletionItem IsInvocation()
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsLessThan(ILambdaTerm lambdaTerm1, ILambdaTerm lambdaTerm2)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsLessThanOrEqualTo(ILambdaTerm lambdaTerm1, ILambdaTerm lambdaTerm2)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsModulus(ILambdaTerm lambdaTerm1, ILambdaTerm lambdaTerm2)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsNot(ILambdaTerm lambdaTerm)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsNotEqual(ILambdaTerm lambdaTerm1, ILambdaTerm lambdaTerm2)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsProduct(IArrayTerm array)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsReturn(ILambdaTerm lambdaTerm)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsSubtract(ILambdaTerm lambdaTerm1, ILambdaTerm lambdaTerm2)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsSum(IArrayTerm array)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }
    }
}
