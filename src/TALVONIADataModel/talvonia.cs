/*
 * Holds applicense, a plain pair of strings: clientCod and licNumber.
 */
namespace TALVONIADataModel.talvonia
{
    public class applicense
    {
        public string clientCod { get; set; }
        public string licNumber { get; set; }
    }
}
