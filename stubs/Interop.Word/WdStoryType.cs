// Stand-in for Word's interop assembly (Microsoft.Office.Interop.Word), which is not served here:
// it holds only the WdStoryType enum that the services layer reads story names into.
namespace Microsoft.Office.Interop.Word
{
  /// <summary>The stories of a Word document.</summary>
  public enum WdStoryType
  {
    wdMainTextStory = 1,
    wdFootnotesStory = 2,
    wdEndnotesStory = 3,
    wdCommentsStory = 4,
    wdTextFrameStory = 5,
    wdEvenPagesHeaderStory = 6,
    wdPrimaryHeaderStory = 7,
    wdEvenPagesFooterStory = 8,
    wdPrimaryFooterStory = 9
  }
}
