// Stand-in for DS Online's AssertHandler (DSOnline.CSharpIntegration): the shape of its assertion callback.
namespace DSOnline.CSharpIntegration
{
    public class AssertHandler
    {
        public delegate void AssertDelegate(string Condition, string FunctionName, string FileName, uint Line, string AssertMessage);
    }
}
