/*
 * Stand-in for the plug-in's missing string table. Some of the plug-in's messages are hidden
 * behind calls such as b.a("", 60590); their texts are not recovered here. The stand-in returns the
 * text it is given (empty), so the code around those calls runs and the messages simply lack them.
 */
internal static class b
{
    internal static string a(string text, int key) => text;
}
