/*
 * Holds a phone number as input and a result string, with no logic.
 */
namespace ValsaVex.Model
{
    public class TestOrganisationUnitModel
    {
        public string PhoneNumber { get; set; }
        public string Result { get; set; }
    }
}
