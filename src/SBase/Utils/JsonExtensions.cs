using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace SBase.Utils {
  /// <summary>
  /// Helpers for reading the service's JSON answers.
  /// </summary>
  public static class JsonExtensions {
    /// <summary>
    /// True for a missing token, a JSON null, and an empty array, object or string.
    /// </summary>
    public static bool IsNullOrEmpty(this JToken pToken) {
      return pToken == null || pToken.Type == JTokenType.Null || (pToken.Type == JTokenType.Array || pToken.Type == JTokenType.Object) && !pToken.HasValues || pToken.Type == JTokenType.String && pToken.ToString() == "";
    }

    /// <summary>
    /// The token's value converted to T, so that the string "3" reads as the int 3.
    /// </summary>
    public static T GetValue<T>(this JToken pToken) {
      return pToken.ToObject<T>();
    }

    /// <summary>
    /// The token as compact JSON text.
    /// </summary>
    public static string ConvertJsonToString(this JToken pToken) {
      return pToken.ToString(Formatting.None);
    }
  }
}
