using System;
using System.Collections.Generic;
using System.IO;
using Everlytic;
using Newtonsoft.Json;
using SBase;
namespace Upload {
  /// <summary>
  /// Uploads the guests of a JSON file and prints what came back:
  /// Upload &lt;guests.json&gt; &lt;account&gt; &lt;api-key&gt; &lt;venue-id&gt;
  /// </summary>
  public static class Program {
    public static void Main(string[] pArgs) {
      List<SurveyInfo> guests = JsonConvert.DeserializeObject<List<SurveyInfo>>(File.ReadAllText(pArgs[0]));
      Console.WriteLine(ActiveCampaign.UploadActiveCampaign(int.Parse(pArgs[3]), ref guests, pArgs[2], pArgs[1]));
      foreach (SurveyInfo guest in guests) {
        Console.WriteLine(guest.Email + " " + guest.ActiveCampaignID + " " + guest.SaveActiveCampaignID);
      }
    }
  }
}
