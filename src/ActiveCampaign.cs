/*
 * Sends guest reservation records to a hosted contact service's REST API and records the contact
 * id the service assigns to each guest. UploadActiveCampaign points the static key and base URL at
 * the caller's account, then makes sure every custom field from loadCustomFields exists:
 * getCustomFields reads what is already there and createUpdateCustomFields posts what is missing.
 * It then walks the records, finding an unknown contact by email through getContacts, and creates
 * or updates each contact with its field values. The helpers read only the two static fields, so
 * they work only after an upload call has set them, and each call replaces them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using Newtonsoft.Json.Linq;
using SBase;
using SBase.Utils;
namespace Everlytic {
  public class ActiveCampaign {
    /// <summary>
    /// Holds only a host suffix until an upload call rebuilds it as a full https URL for the
    /// account; every request URL in the class starts from it.
    /// </summary>
    private static string mBaseUrl = ".api-us1.com/api/3";
    /// <summary>
    /// Overwritten by each upload call before any request is made; every helper sends it as the
    /// Api-Token header.
    /// </summary>
    private static string mAPIKey = "YOUR_API_KEY";
    /// <summary>
    /// Returns true only when every record with an '@' in its email has been posted or put. It
    /// returns false on bad arguments, on failed field setup, on the first failed contact request,
    /// or on any exception. Records handled before a failure stay uploaded and keep their updated
    /// ids in the caller's list.
    /// </summary>
    public static bool UploadActiveCampaign(int pVenueID, ref List<SurveyInfo> pSurveyInfo, string pAPIKey, string pAccountName) {
      try {
        // An empty list counts as a failure here, not as nothing to do.
        if (pSurveyInfo == null || pSurveyInfo.Count <= 0 || string.IsNullOrEmpty(pAPIKey) || string.IsNullOrEmpty(pAccountName)) {
          return false;
        }
        mAPIKey = pAPIKey;
        mBaseUrl = "https://" + pAccountName + ".api-us1.com/api/3";
        // Contact field values refer to custom fields by title, so those fields must exist before
        // any contact is sent.
        if (!createUpdateCustomFields(loadCustomFields())) {
          return false;
        }
        for (int index = 0; index < pSurveyInfo.Count; index++) {
          // Records without '@' are skipped with no request and left unchanged; a null Email
          // throws and ends in the catch, returning false.
          if (pSurveyInfo[index].Email.Contains("@")) {
            SurveyInfo info = pSurveyInfo[index];
            // Only records with no stored id are looked up, and the first contact matching the
            // email supplies the id.
            if (string.IsNullOrEmpty(info.ActiveCampaignID)) {
              JArray contacts = getContacts(info.Email);
              // A failed or empty lookup leaves the id empty, so the record is created with a POST
              // below.
              if (!contacts.IsNullOrEmpty() && !contacts[0]["id"].IsNullOrEmpty()) {
                info.ActiveCampaignID = contacts[0]["id"].GetValue<string>();
                info.SaveActiveCampaignID = !string.IsNullOrEmpty(info.ActiveCampaignID);
              }
            }
            // Whole days between the dates, with partial days dropped; arrival on the 1st and
            // departure on the 4th gives 3.
            int nights = (info.Departure - info.Arrival).Days;

            JObject contact = new JObject { ["RESORT"] = pVenueID, ["firstName"] = info.FirstName, ["lastName"] = info.LastName, ["email"] = (!info.Email.Contains("@") ? "" : info.Email) };
            // Each "field" string must equal a title from loadCustomFields. Dates go out as
            // yyyyMMdd, and birth or anniversary dates at or below the SQL Server minimum are sent
            // empty. RATE_AMOUNT is the nightly average: a RateTotal of 900 over 3 nights gives
            // "300.00", and a stay of 0 nights sends the whole total.
            JArray fieldValues = new JArray { new JObject { ["field"] = "GUEST_NAME_ID", ["value"] = info.ContactID.ToString() }, new JObject { ["field"] = "LANGUAGE", ["value"] = info.Language }, new JObject { ["field"] = "TITLE", ["value"] = info.Title }, new JObject { ["field"] = "COUNTRY", ["value"] = info.Nationality }, new JObject { ["field"] = "BIRTHDAY", ["value"] = (info.BirthDate <= SqlDateTime.MinValue.Value ? "" : info.BirthDate.ToString("yyyyMMdd")) }, new JObject { ["field"] = "WEDDING_ANNIVERSARY", ["value"] = (info.AnniversaryDate <= SqlDateTime.MinValue.Value ? "" : info.AnniversaryDate.ToString("yyyyMMdd")) }, new JObject { ["field"] = "GUEST_PHONE", ["value"] = info.Mobile }, new JObject { ["field"] = "CONFIRMATION_NO", ["value"] = info.ReservationID.ToString() }, new JObject { ["field"] = "TRAVEL_AGENT", ["value"] = info.BookedBy }, new JObject { ["field"] = "CONTACT_NAME", ["value"] = info.BookedByContact }, new JObject { ["field"] = "ARRIVAL", ["value"] = info.Arrival.ToString("yyyyMMdd") }, new JObject { ["field"] = "DEPART", ["value"] = info.Departure.ToString("yyyyMMdd") }, new JObject { ["field"] = "NIGHTS", ["value"] = nights.ToString() }, new JObject { ["field"] = "ADULTS", ["value"] = info.Adults.ToString() }, new JObject { ["field"] = "CHILDREN", ["value"] = info.Children.ToString() }, new JObject { ["field"] = "RATE_CODE", ["value"] = info.RateName }, new JObject { ["field"] = "ROOM_CLASS", ["value"] = info.RoomType }, new JObject { ["field"] = "RATE_AMOUNT", ["value"] = (nights > 0 ? info.RateTotal / nights : info.RateTotal).ToString("0.00") }, new JObject { ["field"] = "RESERVATION_STATUS", ["value"] = info.ReservationStatus }, new JObject { ["field"] = "MARKET_CODE", ["value"] = info.ReservationReason }, new JObject { ["field"] = "SOURCE", ["value"] = info.BusinessSource }, new JObject { ["field"] = "SPECIAL_REQUESTS", ["value"] = info.ContactRequests }, new JObject { ["field"] = "BOOKING_NOTES", ["value"] = info.Remarks } };
            contact["fieldValues"] = fieldValues;
            JObject body = new JObject { ["contact"] = contact };
            // With no id this POSTs to /contacts to create the contact; with an id it PUTs to
            // /contacts/{id} to update it.
            string response = WebRequests.DoWebRequest(new WebRequests.RequestStruct { Data = body.ConvertJsonToString(), URL = mBaseUrl + "/contacts" + (string.IsNullOrEmpty(info.ActiveCampaignID) ? "" : "/" + info.ActiveCampaignID), Method = (string.IsNullOrEmpty(info.ActiveCampaignID) ? "POST" : "PUT"), ContentType = "application/json", LogType = LogType.Everlytic, ExtraHeaders = new List<WebRequests.ExtraHeader> { new WebRequests.ExtraHeader("Api-Token", mAPIKey) } });
            // An empty response, or one that is not a JSON object, stops the whole batch with
            // false.
            if (!string.IsNullOrEmpty(response) && response.StartsWith("{")) {
              JObject result = JObject.Parse(response);
              // An "errors" or "message" key in the reply is taken as a rejection.
              if (result.IsNullOrEmpty() || !result["errors"].IsNullOrEmpty() || !result["message"].IsNullOrEmpty()) {
                return false;
              }

              // After a create, the id comes from the returned contact, and the flag tells the
              // caller to store it.
              if (string.IsNullOrEmpty(info.ActiveCampaignID)) {
                info.ActiveCampaignID = result["contact"]["id"].GetValue<string>();
                info.SaveActiveCampaignID = !string.IsNullOrEmpty(info.ActiveCampaignID);
              }

              // Writes the record back so the id and flag reach the caller through the list.
              pSurveyInfo[index] = info;
            } else {
              return false;
            }
          }
        }
      } catch {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Compares the wanted fields by title with those already on the account, fetched once, and
    /// POSTs each missing field to /fields one at a time. It returns false at the first failed
    /// create and leaves fields that already exist untouched. An empty input returns true, and if
    /// the fetch returns nothing, every field is posted.
    /// </summary>
    private static bool createUpdateCustomFields(JArray pFields) {
      JArray existingFields = getCustomFields();
      foreach (JObject field in pFields) {
        bool exists = false;
        if (!existingFields.IsNullOrEmpty()) {
          foreach (JObject existing in existingFields) {
            // Titles must match exactly, case included, for a field to count as present.
            if (existing["title"].ToString() == field["title"].ToString()) {
              exists = true;
              break;
            }
          }
        }
        if (!exists) {
          // The API takes the definition wrapped in a "field" object.
          JObject jFieldCreate = new JObject {
            ["field"] = field
          };
          string response = WebRequests.DoWebRequest(new WebRequests.RequestStruct {
            Data = jFieldCreate.ConvertJsonToString(),
            URL = mBaseUrl + "/fields",
            Method = "POST",
            ContentType = "application/json",
            LogType = LogType.Everlytic,
            ExtraHeaders = new List<WebRequests.ExtraHeader>
            {
              new WebRequests.ExtraHeader("Api-Token", mAPIKey)
            }
          });
          if (!string.IsNullOrEmpty(response) && response.StartsWith("{")) {
            JObject result = JObject.Parse(response);
            // No errors and no message means the field was created, so the loop moves on to the
            // next one.
            if (!result.IsNullOrEmpty() && result["errors"].IsNullOrEmpty() && result["message"].IsNullOrEmpty()) {
              continue;
            }
            return false;
          }
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Builds a new array of 23 text-type field definitions on each call. Only LANGUAGE, TITLE and
    /// COUNTRY are marked required, and each carries a default value.
    /// </summary>
    private static JArray loadCustomFields() {
      return new JArray {
        new JObject {
          // The title is the key matched against existing fields and used as the "field" name in
          // contact values.
          ["title"] = "GUEST_NAME_ID",
          ["type"] = "text",
          ["descript"] = "Guest Name Id",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "LANGUAGE",
          ["type"] = "text",
          ["descript"] = "Language",
          ["defval"] = "English",
          ["visible"] = 1,
          ["isrequired"] = 1
        },
        new JObject {
          ["title"] = "TITLE",
          ["type"] = "text",
          ["descript"] = "Title",
          ["defval"] = "Mr",
          ["visible"] = 1,
          ["isrequired"] = 1
        },
        new JObject {
          ["title"] = "COUNTRY",
          ["type"] = "text",
          ["descript"] = "Country",
          ["defval"] = "South Africa",
          ["visible"] = 1,
          ["isrequired"] = 1
        },
        new JObject {
          ["title"] = "BIRTHDAY",
          ["type"] = "text",
          ["descript"] = "Birthday",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "WEDDING_ANNIVERSARY",
          ["type"] = "text",
          ["descript"] = "Wedding Anniversary",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "GUEST_PHONE",
          ["type"] = "text",
          ["descript"] = "Guest Phone",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "CONFIRMATION_NO",
          ["type"] = "text",
          ["descript"] = "Confirmation no",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "TRAVEL_AGENT",
          ["type"] = "text",
          ["descript"] = "Travel Agent",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "CONTACT_NAME",
          ["type"] = "text",
          ["descript"] = "Travel Agent contact",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "ARRIVAL",
          ["type"] = "text",
          ["descript"] = "Arrival date",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "DEPART",
          ["type"] = "text",
          ["descript"] = "Departure date",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "NIGHTS",
          ["type"] = "text",
          ["descript"] = "Nights",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "ADULTS",
          ["type"] = "text",
          ["descript"] = "Adults",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "CHILDREN",
          ["type"] = "text",
          ["descript"] = "Children",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "RATE_CODE",
          ["type"] = "text",
          ["descript"] = "Rate Name",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "ROOM_CLASS",
          ["type"] = "text",
          ["descript"] = "Room",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "RATE_AMOUNT",
          ["type"] = "text",
          ["descript"] = "Rate Amount",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "RESERVATION_STATUS",
          ["type"] = "text",
          ["descript"] = "Reservation Status",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "MARKET_CODE",
          ["type"] = "text",
          ["descript"] = "Market Code",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "SOURCE",
          ["type"] = "text",
          ["descript"] = "Source",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "SPECIAL_REQUESTS",
          ["type"] = "text",
          ["descript"] = "Special Request",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        },
        new JObject {
          ["title"] = "BOOKING_NOTES",
          ["type"] = "text",
          ["descript"] = "Booking Notes",
          ["defval"] = "",
          ["visible"] = 1,
          ["isrequired"] = 0
        }
      };
    }

    /// <summary>
    /// Reads the account's custom fields in pages of 100, keeping the first field seen for each
    /// title. Paging goes on while meta.total is greater than the count read so far: with a total
    /// of 230, pages start at offsets 0, 100 and 200, and the offset reaches 230 after the third.
    /// </summary>
    private static JArray getCustomFields() {
      JArray fields = new JArray();
      int limit = 100;
      int offset = 0;
      // Declared outside the loop because the loop condition reads the last parsed page.
      JObject result;
      do {
        string response = WebRequests.DoWebRequest(new WebRequests.RequestStruct {
          URL = string.Format("{0}/fields?limit={1}&offset={2}", mBaseUrl, limit, offset),
          Method = "GET",
          LogType = LogType.Everlytic,
          ExtraHeaders = new List<WebRequests.ExtraHeader>
          {
            new WebRequests.ExtraHeader("Api-Token", mAPIKey)
          }
        });
        // A failed or non-JSON page ends paging and returns whatever was gathered, which may be
        // empty.
        if (string.IsNullOrEmpty(response) || !response.StartsWith("{")) {
          break;
        }
        result = JObject.Parse(response);
        if (!result.IsNullOrEmpty() && !result["fields"].IsNullOrEmpty()) {
          JArray page = (JArray)result["fields"];
          if (!page.IsNullOrEmpty()) {
            foreach (JObject field in page) {
              // Skips a field whose title is already kept, so repeated titles appear only once in
              // the result.
              if (!fields.Any(existing => existing["title"].ToString() == field["title"].ToString())) {
                fields.Add(field);
              }
              // The offset counts every field read, repeated titles included, so paging ends once
              // it reaches the total.
              offset++;
            }
          }
        }
      } while (!result.IsNullOrEmpty() && !result["meta"]["total"].IsNullOrEmpty() && result["meta"]["total"].GetValue<int>() > offset);
      return fields;
    }

    /// <summary>
    /// Finds contacts by exact email and returns the "contacts" array. It returns null for an empty
    /// email, a failed or non-JSON response, or a reply with no contacts.
    /// </summary>
    private static JArray getContacts(string pEmail) {
      if (string.IsNullOrEmpty(pEmail)) {
        return null;
      }
      string response = WebRequests.DoWebRequest(new WebRequests.RequestStruct {
        URL = mBaseUrl + "/contacts?email=" + Uri.EscapeDataString(pEmail),
        Method = "GET",
        LogType = LogType.Everlytic,
        ExtraHeaders = new List<WebRequests.ExtraHeader>
        {
          new WebRequests.ExtraHeader("Api-Token", mAPIKey)
        }
      });
      if (!string.IsNullOrEmpty(response) && response.StartsWith("{")) {
        JObject result = JObject.Parse(response);
        if (!result.IsNullOrEmpty() && !result["contacts"].IsNullOrEmpty()) {
          // The first element is the contact the upload uses for its id.
          return (JArray)result["contacts"];
        }
      }
      return null;
    }
  }
}
