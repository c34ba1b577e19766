using System.Windows.Forms;

namespace AutoClickerApp
{
    /// <summary>
    /// None is 0, so an unset value means no key.
    /// </summary>
    enum LicenseKeyType { None, Temporary, Lifetime }
}
