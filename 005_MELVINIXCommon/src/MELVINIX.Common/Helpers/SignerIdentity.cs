using System.Collections.Generic;

namespace MELVINIX.Common.Helpers;

/// <summary>
/// Represents the full signature identity extracted from an Authenticode signature.
/// </summary>
public sealed class SignerIdentity
{
  internal SignerIdentity(string leafCommonName, IReadOnlyCollection<string> nonLeafCertificateHashes)
  {
    this.LeafCommonName = leafCommonName;
    this.NonLeafCertificateHashes = nonLeafCertificateHashes;
  }

  public string LeafCommonName { get; }

  public IReadOnlyCollection<string> NonLeafCertificateHashes { get; }
}
