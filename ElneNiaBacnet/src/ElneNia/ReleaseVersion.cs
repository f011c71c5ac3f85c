/*
 * Holds the product and assembly version strings as compile-time constants.
 */
using System.Reflection;

namespace ElneNia {
  public static class ReleaseVersion {
    public const string Product = "1.12.9";
    public const string Assembly = "1.12.9.0";
  }
}
