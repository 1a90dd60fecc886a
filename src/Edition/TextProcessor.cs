/*
 * Keeps the TokenEditor it is constructed with and offers nothing else.
 */
namespace LambdaGUI.Edition
{
    public class TextProcessor
    {
        private readonly TokenEditor Editor;

        public TextProcessor(TokenEditor editor)
        {
            Editor = editor;
        }
    }
}
