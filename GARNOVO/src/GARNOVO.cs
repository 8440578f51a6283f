/*
 * INI buffer size and missing-key default shared by the nested helpers.
 */
namespace Dorlaren.GARNOVO
{
    public partial class GARNOVO
    {
        private const int MAX_BUF = 520;
        private const string DEF_VALUE = "";
    }
}
