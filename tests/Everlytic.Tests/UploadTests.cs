using System.Collections.Generic;
using SBase;
using Xunit;
namespace Everlytic.Tests {
  /// <summary>
  /// Tests of ActiveCampaign.UploadActiveCampaign.
  /// </summary>
  public class UploadTests {
    [Fact]
    public void MissingKeyAccountOrGuestsGiveFalse() {
      List<SurveyInfo> guests = new List<SurveyInfo> { new SurveyInfo { Email = "a@b.com" } };
      Assert.False(ActiveCampaign.UploadActiveCampaign(1, ref guests, "", "acme"));
      Assert.False(ActiveCampaign.UploadActiveCampaign(1, ref guests, "key", ""));
      List<SurveyInfo> empty = new List<SurveyInfo>();
      Assert.False(ActiveCampaign.UploadActiveCampaign(1, ref empty, "key", "acme"));
      List<SurveyInfo> none = null;
      Assert.False(ActiveCampaign.UploadActiveCampaign(1, ref none, "key", "acme"));
    }
  }
}
