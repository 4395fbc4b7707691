using System;
namespace SBase {
  /// <summary>
  /// One guest stay. A value type: the upload copies an entry out of the list and stores it back.
  /// </summary>
  public struct SurveyInfo {
    public string Email, ActiveCampaignID, FirstName, LastName, Language, Title, Nationality, Mobile, BookedBy, BookedByContact, RateName, RoomType, ReservationStatus, ReservationReason, BusinessSource, ContactRequests, Remarks;
    public bool SaveActiveCampaignID;
    public int ContactID, ReservationID, Adults, Children;
    public decimal RateTotal;
    public DateTime Arrival, Departure, BirthDate, AnniversaryDate;
  }

  /// <summary>
  /// The log a failed request is written under.
  /// </summary>
  public enum LogType {
    Everlytic
  }
}
