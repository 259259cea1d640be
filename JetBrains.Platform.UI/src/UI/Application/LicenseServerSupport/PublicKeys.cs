namespace JetBrains.UI.Application.LicenseServerSupport {
  /// <summary>
  /// What <see cref="ClientUtil"/> checks a licence server's answer with: the first line of an
  /// answer is the hex signature between <see cref="SIG_START"/> and <see cref="SIG_END"/>, the
  /// MD5 hash of the answer's XML raised to the public exponent modulo the public modulus.
  /// The licence server's public key is not part of this source and is not made here: with the
  /// modulus 1 no signature verifies, so every licence server answer is refused.
  /// </summary>
  public static class PublicKeys {
    public const string SIG_START = "<!-- ";
    public const string SIG_END = " -->";
    public const string ENCRYPTION_EXPONENT = "1";
    public const string ENCRYPTION_MODULUS = "1";
  }
}
