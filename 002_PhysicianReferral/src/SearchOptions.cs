/*
 * Numbers the physician search options. Pages pass these integer values to option checks, as the
 * mobile listing does with SearchAgainWithoutName (20). The numbering skips 16 to 18.
 */
using PhysicianReferral;

namespace PhysicianReferral
{
    public enum SearchOptions
    {
        MedicalGroup = 0, 

        ZipCode = 1, 

        Education = 2, 

        Gender = 3, 

        AgeRange = 4, 

        Name = 5, 

        Location = 6, 

        Weekends = 7, 

        Weekdays = 8, 

        Evenings = 9, 

        Ethnicity = 10, 

        Interest = 11, 

        Language = 12,

        Affiliation = 13,

        Insurance = 14,

        Specialty = 15,
        FacilitySpecificUdf1 = 19,
        SearchAgainWithoutName = 20
    }

}
