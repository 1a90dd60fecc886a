/*
 * Builds the code-completion entry for one candidate term through ApplicationReader overrides.
 * Only IsApplication differs: it lets the function's SplitNames choose between a one-name and a
 * two-part entry, both with the Application image. Every other override ignores its operands and
 * returns a single entry labelled with the candidate's Label and the Code image. The candidate is
 * fixed at construction and passed into every entry built.
 */
using LambdaGUI.Edition;

using TreeLanguage.Core;

namespace LambdaGUI.Forms
{
    public class CodeCompletionApplicationReader : ApplicationReader<CodeCompletionItem>
    {
        /// <summary>
        /// The term every returned entry is built around; each override passes it as the last
        /// argument to Single or Double.
        /// </summary>
        private readonly ILambdaTerm Candidate;

        public CodeCompletionApplicationReader(ILambdaTerm candidate)
        {
            // Stored as given, without a null check.
            Candidate = candidate;
        }

        public override CodeCompletionItem IsApplication(IVariableTerm function)
        {
            // Unlike every other case, the label comes from the function's names rather than
            // Candidate.Label: SplitNames receives one lambda for a single name and one for a left
            // and right pair, and returns whichever entry it builds.
            return function.SplitNames(single => TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Application, single, Candidate),
                                              (left, right) => TopElementEditor.Double(TopElementEditor.CodeCompletionImage.Application, left, right, Candidate));
        }

        public override CodeCompletionItem IsConjunction(IArrayTerm array)
        {
            // Operands are not inspected here or in any case below, so an empty array and a long
            // one give the same Code entry.
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsDisjunction(IArrayTerm array)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsDivide(ILambdaTerm left, ILambdaTerm right)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsEqual(ILambdaTerm left, ILambdaTerm right)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsExtract(IStructTerm structTerm)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsGreaterThan(ILambdaTerm left, ILambdaTerm right)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsGreaterThanOrEqualTo(ILambdaTerm left, ILambdaTerm right)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsIf(ILambdaTerm condition, ILambdaTerm then, ILambdaTerm otherwise)
        {
            // All three branches are ignored; an if yields the same Code entry as any operator.
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsInvocation()
        {
            // Takes no operands, yet returns the same Code entry as the other non-application
            // cases.
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsLessThan(ILambdaTerm left, ILambdaTerm right)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsLessThanOrEqualTo(ILambdaTerm left, ILambdaTerm right)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsModulus(ILambdaTerm left, ILambdaTerm right)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsNot(ILambdaTerm operand)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsNotEqual(ILambdaTerm left, ILambdaTerm right)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsProduct(IArrayTerm array)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsReturn(ILambdaTerm operand)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsSubtract(ILambdaTerm left, ILambdaTerm right)
        {
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }

        public override CodeCompletionItem IsSum(IArrayTerm array)
        {
            // Like product, conjunction and disjunction, sum ignores the array; changing the entry
            // for one of these cases means editing that override alone.
            return TopElementEditor.Single(TopElementEditor.CodeCompletionImage.Code, Candidate.Label, Candidate);
        }
    }
}
