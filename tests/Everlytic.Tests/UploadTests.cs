/*
 * Each test runs the upload against a fresh local ActiveCampaignServer, since xUnit builds a new
 * instance of this class per test, and seeds or reads its Fields and Contacts lists directly. The
 * constructor routes all WebRequest traffic through that server and trusts only its certificate.
 * Results are judged by the server's final state and by the guests list the upload hands back by
 * ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SBase;
using Stubs;
using Xunit;
namespace Everlytic.Tests {
  /// <summary>
  /// Tests of ActiveCampaign.UploadActiveCampaign through the service's stand-in, reached as the
  /// default proxy. One class, because the upload keeps its key and URL in static fields.
  /// </summary>
  public class UploadTests : IDisposable {
    /// <summary>
    /// Port 0 picks a free port, so each test gets its own listener; "key" is the token the tests
    /// pass as the API key.
    /// </summary>
    private ActiveCampaignServer mServer = new ActiveCampaignServer("key");

    public UploadTests() {
      // Requests go out as CONNECT to this proxy, which then speaks TLS with its own self-signed
      // certificate.
      WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + mServer.Port);
      // This callback is process-wide and is reset by every new test instance; it accepts only a
      // certificate whose hash equals the current server's.
      ServicePointManager.ServerCertificateValidationCallback = (pSender, pCertificate, pChain, pErrors) => pCertificate.GetCertHashString() == mServer.Certificate.GetCertHashString();
    }

    public void Dispose() {
      // Stopping the listener ends its accept thread through the SocketException it catches.
      mServer.Dispose();
    }

    [Fact]
    public void MissingKeyAccountOrGuestsGiveFalse() {
      List<SurveyInfo> guests = new List<SurveyInfo> { guest("a@example.com") };
      // An empty key, an empty account, an empty list and a null list are each expected to give
      // false.
      Assert.False(ActiveCampaign.UploadActiveCampaign(1, ref guests, "", "acme"));
      Assert.False(ActiveCampaign.UploadActiveCampaign(1, ref guests, "key", ""));
      List<SurveyInfo> empty = new List<SurveyInfo>();
      Assert.False(ActiveCampaign.UploadActiveCampaign(1, ref empty, "key", "acme"));
      List<SurveyInfo> none = null;
      Assert.False(ActiveCampaign.UploadActiveCampaign(1, ref none, "key", "acme"));
    }

    [Fact]
    public void UploadCreatesFieldsAndContactsAndHandsBackIds() {
      mServer.Contacts.Add(new JObject { ["id"] = "77", ["email"] = "known@example.com" });
      mServer.Contacts.Add(new JObject { ["id"] = "88", ["email"] = "old@example.com" });
      SurveyInfo fresh = guest("new@example.com");
      fresh.Departure = fresh.Arrival.AddDays(3);
      fresh.RateTotal = 3000;
      fresh.Mobile = "+27 82 555 0101";
      fresh.AnniversaryDate = new DateTime(2010, 6, 5);
      SurveyInfo known = guest("known@example.com");
      SurveyInfo stored = guest("moved@example.com");
      stored.ActiveCampaignID = "88";
      SurveyInfo invalid = guest("no-at-sign");
      List<SurveyInfo> guests = new List<SurveyInfo> { fresh, known, stored, invalid };

      // The unaccepted email gets a 422 from the server, yet the batch is still expected to
      // succeed.
      Assert.True(ActiveCampaign.UploadActiveCampaign(7, ref guests, "key", "acme"));

      JObject created = mServer.Contacts.Single(pContact => (string)pContact["email"] == "new@example.com");
      Assert.Equal((string)created["id"], guests[0].ActiveCampaignID);
      Assert.True(guests[0].SaveActiveCampaignID);
      // Only one contact is added, appended after the seeded ones; "known" reuses 77, and "stored"
      // is updated in place at index 1.
      Assert.Equal(new[] { "77", "88", (string)created["id"] }, mServer.Contacts.Select(pContact => (string)pContact["id"]));
      Assert.Equal("77", guests[1].ActiveCampaignID);
      Assert.True(guests[1].SaveActiveCampaignID);
      Assert.Equal("moved@example.com", (string)mServer.Contacts[1]["email"]);
      // The struct is unchanged, so its ID stays "88" and SaveActiveCampaignID stays false.
      Assert.Equal(stored, guests[2]);
      Assert.Equal(invalid, guests[3]);
      // Every field value names a field, and each field of the upload exists once.
      Assert.Equal(created["fieldValues"].Select(pValue => (string)pValue["field"]).OrderBy(pTitle => pTitle), mServer.Fields.Select(pField => (string)pField["title"]).OrderBy(pTitle => pTitle));
      // Arrival 1 Dec to departure 4 Dec gives 3 nights, and 3000 / 3 gives a rate of 1000.00.
      Assert.Equal("3", value(created, "NIGHTS"));
      Assert.Equal("1000.00", value(created, "RATE_AMOUNT"));
      // A default BirthDate is expected to become an empty value, while set dates read as
      // yyyyMMdd.
      Assert.Equal("", value(created, "BIRTHDAY"));
      Assert.Equal("20100605", value(created, "WEDDING_ANNIVERSARY"));
      Assert.Equal("20261201", value(created, "ARRIVAL"));
      Assert.Equal("20261204", value(created, "DEPART"));
      Assert.Equal("+27 82 555 0101", value(created, "GUEST_PHONE"));
      // With 0 nights the rate expected is the whole total, 500.00.
      Assert.Equal("0", value(mServer.Contacts[0], "NIGHTS"));
      Assert.Equal("500.00", value(mServer.Contacts[0], "RATE_AMOUNT"));
    }

    [Fact]
    public void ServiceErrorStopsTheBatch() {
      SurveyInfo unknown = guest("gone@example.com");
      unknown.ActiveCampaignID = "999";
      List<SurveyInfo> guests = new List<SurveyInfo> { unknown, guest("next@example.com") };
      // PUT to unknown id 999 gets a 404, and the test expects the next guest never to be created.
      Assert.False(ActiveCampaign.UploadActiveCampaign(7, ref guests, "key", "acme"));
      Assert.Empty(mServer.Contacts);

      int fields = mServer.Fields.Count;
      // With the wrong key every call gets a 403, so not even a field is added.
      Assert.False(ActiveCampaign.UploadActiveCampaign(7, ref guests, "wrong", "acme"));
      Assert.Equal(fields, mServer.Fields.Count);
      Assert.Empty(mServer.Contacts);
    }

    [Fact]
    public void ExistingFieldIsNeitherCreatedAgainNorChanged() {
      // The upload must find this field by title and leave its "dropdown" type alone.
      mServer.Fields.Add(new JObject { ["id"] = "5", ["title"] = "LANGUAGE", ["type"] = "dropdown" });
      List<SurveyInfo> guests = new List<SurveyInfo> { guest("a@example.com") };
      Assert.True(ActiveCampaign.UploadActiveCampaign(7, ref guests, "key", "acme"));
      JObject language = mServer.Fields.Single(pField => (string)pField["title"] == "LANGUAGE");
      Assert.Equal("dropdown", (string)language["type"]);
    }

    [Fact]
    public void RepeatedTitlesEndFieldPaging() {
      // These 102 fields span several pages of the server's default limit of 20.
      for (int index = 0; index < 99; index++) {
        mServer.Fields.Add(new JObject { ["id"] = "f" + index, ["title"] = "OWN_" + index });
      }
      mServer.Fields.Add(new JObject { ["id"] = "twin1", ["title"] = "TWIN" });
      mServer.Fields.Add(new JObject { ["id"] = "twin2", ["title"] = "TWIN" });
      mServer.Fields.Add(new JObject { ["id"] = "notes", ["title"] = "BOOKING_NOTES" });
      List<SurveyInfo> guests = new List<SurveyInfo> { guest("a@example.com") };
      // The run sits on another task so that an endless paging loop fails the test after 30
      // seconds instead of hanging it.
      Task<bool> upload = Task.Run(() => ActiveCampaign.UploadActiveCampaign(7, ref guests, "key", "acme"));
      Assert.True(upload.Wait(TimeSpan.FromSeconds(30)), "the upload did not return");
      Assert.True(upload.Result);
      // Apart from the seeded TWIN pair, no title may occur twice, so no field already on a later
      // page was created again.
      Assert.DoesNotContain(mServer.Fields.GroupBy(pField => (string)pField["title"]), pGroup => pGroup.Key != "TWIN" && pGroup.Count() > 1);
    }

    /// <summary>
    /// A guest staying 0 nights from 1 December 2026 with a rate total of 500.
    /// </summary>
    private static SurveyInfo guest(string pEmail) {
      // Arrival equals departure, so the stay is 0 nights.
      return new SurveyInfo { Email = pEmail, FirstName = "Guest", Arrival = new DateTime(2026, 12, 1), Departure = new DateTime(2026, 12, 1), RateTotal = 500 };
    }

    private static string value(JObject pContact, string pField) {
      // Single throws when the field value is missing or appears more than once.
      return (string)pContact["fieldValues"].Single(pValue => (string)pValue["field"] == pField)["value"];
    }
  }
}
