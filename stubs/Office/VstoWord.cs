// Stand-in for the VSTO runtime's Word part (Microsoft.Office.Tools.Word): the factory handed to a Word add-in.
namespace Microsoft.Office.Tools.Word
{
    public interface ApplicationFactory : Factory
    {
    }

    /// <summary>The factory the runtime hands to a Word add-in.</summary>
    public class WordAddInFactory : AddInFactory, ApplicationFactory
    {
    }
}
