namespace LambdaGUI.LambdaTokens
{
    /// <summary>
    /// One palette slot per value (see LambdaTheme): the values run from 0 without gaps. Some slots are
    /// fixed by the painting code: 0 is the caret and typed text, 18 is drawn bold italic.
    /// </summary>
    public enum LambdaColor : byte
    {
        Default = 0,
        LightBackground = 1,
        DarkBackground = 2,
        Text = 3,
        Highlight = 4,
        Selection = 5,
        InactiveSelection = 6,
        Comment = 7,
        Variable = 8,
        GlobalVariable = 9,
        Keyword = 10,
        InputParameter = 11,
        Code = 12,
        Number = 13,
        String = 14,
        Literal = 15,
        Error = 16,
        Type = 17,
        Placeholder = 18,
        Namespace = 19,
        Documentation = 20,
        Operator = 21
    }
}
