/// <summary>
/// A shared static string-to-int table that stays null until some code assigns it.
/// </summary>
class StringSwitchCache {
  internal static System.Collections.Generic.Dictionary<string, int> Table;
}
