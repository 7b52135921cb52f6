// STAND-IN for the maker's licensing component (NiceLicense), which is not part of this program
// and cannot be had here. It always refuses: no key, setting, file or date makes it pass.
static class NiceLicense
{
  public static bool Check(string product, string appName) { return false; }
}
