/*
 * Holds, as plain settable data with no logic, what a certificate signing request is to contain,
 * including zero or more subject alternative names that each pair a kind with its value.
 */
using System.Collections.Generic;

namespace keymanagerScep
{
  internal class CSRSetting
  {
    public uint KeySize { get; set; }
    public uint KeyUsage { get; set; }
    public string Subject { get; set; }
    public string ChallengeKey { get; set; }
    public Dictionary<string, int?> SMimeCapability { get; set; }
    public List<SubjectAlternativeName> SubjectAlternativeName { get; set; }
  }
  internal class SubjectAlternativeName
  {
    public SubjectAlternativeNameKey Key { get; set; }
    public string Value { get; set; }
  }
}
