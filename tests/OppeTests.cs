/*
 * Computes OPPE checklist figures with OppeCalculator and reads them back from dr_chk_items. The
 * constructor seeds two physicians, seven NORTH admissions, two admission filters and a checklist.
 * The checklist has two items that share the numerator: a count, and a ratio over the denominator.
 * Profile gives a physician a dr_chk row with one answer row per item; the calculator fills
 * number_response, and Figure reads it back. Expected values: D1 has 2 of its 3 admissions in
 * 2026, and D2 has 1 of 4.
 */
using System.Data;
using System.Linq;
using RennoZa;
using TelvaVan;
using Xunit;

namespace Tests
{
    // OPPE figures: OppeCalculator as the engine's callers make it, on admissions the tests bring.
    // The numerator filter takes the physician's admissions of 2026, the denominator all of them (at NORTH).
    public class OppeTests : DatabaseTests
    {
        /// <summary>
        /// The subquery compares the admitting physician's dr_no_ext with an empty literal; the
        /// expected per-physician counts show that each filter is narrowed to the profile's own
        /// physician during calculation.
        /// </summary>
        private const string OwnAdmissions = "(select drname.dr_no_ext from drname where drname.dr_id = ADMIT.att_phys) = ''";
        /// <summary>
        /// Links of the checklist, its two items and the two filters, set once by the constructor
        /// for all helpers.
        /// </summary>
        private readonly int checklist, count, ratio, numerator, denominator;

        public OppeTests()
        {
            Sql("insert into drname (dr_id, dr_lname, dr_no_ext) values ('D1', 'Lee', 'X1')");
            Sql("insert into drname (dr_id, dr_lname, dr_no_ext) values ('D2', 'Abel', 'X2')");
            // Entries are physician:year, each admitted on June 1 of that year.
            foreach (string admission in new[] { "D1:2026", "D1:2026", "D1:2025", "D2:2026", "D2:2025", "D2:2025", "D2:2025" })
                Sql("insert into admit (att_phys, fac_cd, adm_dtet) values ('" + admission.Split(':')[0] + "', 'NORTH', '06/01/" + admission.Split(':')[1] + "')");
            numerator = Filter("ADMIT.adm_dtet >= '01/01/2026' and " + OwnAdmissions);
            denominator = Filter(OwnAdmissions);
            checklist = ss.Insert_Record("insert into chklist (cd, sch_type) values ('OPPE1', 'OPPE')");
            // output_type 1 with only a numerator filter yields a count.
            count = ss.Insert_Record("insert into chklist_items (l_chklist, item_order, calculate, output_type, measure_type, l_rs_real_num) values (" + checklist + ", 1, 1, 1, 'IND', " + numerator + ")");
            // output_type 2 yields numerator over denominator times 100, e.g. 2 / 3 * 100 = 66.67
            // for D1.
            ratio = ss.Insert_Record("insert into chklist_items (l_chklist, item_order, calculate, output_type, measure_type, l_rs_real_num, l_rs_real_denom) values (" + checklist + ", 2, 1, 2, 'IND', " + numerator + ", " + denominator + ")");
        }

        private int Filter(string condition)
        {
            int filter = ss.Insert_Record("insert into rs_real (descript, masterdbf) values ('Admissions', 'ADMIT')");
            // Single quotes are doubled so the condition, which itself holds '' literals, fits
            // inside the c_action string literal.
            Sql("insert into rs_filt (l_rs_real, full_name, ord, operator, dbf_name, c_action) values (" + filter + ", 'ADMISSIONS', 1, '', 'ADMIT', '" + condition.Replace("'", "''") + "')");
            return filter;
        }

        // A physician's OPPE checklist with an answer row for each item.
        private int Profile(string dr_id)
        {
            int profile = ss.Insert_Record("insert into dr_chk (l_chklist, dr_id, fac_cd) values (" + checklist + ", '" + dr_id + "', 'NORTH')");
            Sql("insert into dr_chk_items (l_dr_chk, l_chklist_items) values (" + profile + ", " + count + ")");
            Sql("insert into dr_chk_items (l_dr_chk, l_chklist_items) values (" + profile + ", " + ratio + ")");
            return profile;
        }

        private double Figure(int profile, int item)
        {
            // Throws if the answer row is missing; the cast expects number_response to come back
            // as a double.
            return (double)ss.SimpleSelect("select number_response from dr_chk_items where l_dr_chk = " + profile + " and l_chklist_items = " + item).Rows[0][0];
        }

        [Fact]
        public void Calculate_CountsTheNumeratorAndTakesItsShareOfTheDenominator()
        {
            int lee = Profile("D1");

            string result = new OppeCalculator(Database.Server, db, "", "").Calculate(lee, true);

            Assert.Equal("Done updating OPPE calculations", result);
            Assert.Equal(2, Figure(lee, count));
            // Compared to six decimal places, since 200/3 does not terminate.
            Assert.Equal(200.0 / 3, Figure(lee, ratio), 6);
            DataRow profile = ss.SimpleSelect("select last_calc, serviceCalculate from dr_chk where link = " + lee).Rows[0];
            Assert.IsType<System.DateTime>(profile["last_calc"]);
            Assert.IsType<System.DateTime>(profile["serviceCalculate"]);
        }

        [Fact]
        public void FiltCalculate_CalculatesTheProfileOfEachPhysicianOfTheFilter()
        {
            int lee = Profile("D1"), abel = Profile("D2");
            // A DRNAME filter with no conditions, run so that it lists every physician.
            int physicians = ss.Insert_Record("insert into rs_real (descript, masterdbf) values ('Staff', 'DRNAME')");
            RunFilter(physicians);

            Assert.True(new OppeCalculator(Database.Server, db, "", "").FiltCalculate(physicians));

            // Rounded to six places to compare against 66.666667; D2 has 1 of its 4 admissions in
            // 2026, hence 25.
            Assert.Equal(new[] { 2, 66.666667, 1, 25 }, new[] { Figure(lee, count), Figure(lee, ratio), Figure(abel, count), Figure(abel, ratio) }.Select(v => System.Math.Round(v, 6)));
        }

        [Fact]
        public void Calculate_GivesARatioOfZeroWhenTheDenominatorIsZero()
        {
            // D3 has no admissions, so both filters count zero for it.
            Sql("insert into drname (dr_id, dr_lname, dr_no_ext) values ('D3', 'Ray', 'X3')");
            int ray = Profile("D3");

            Assert.Equal("Done updating OPPE calculations", new OppeCalculator(Database.Server, db, "", "").Calculate(ray));

            Assert.Equal(0, Figure(ray, ratio));
            // Only one profile exists in this test, so selecting by item alone finds D3's row.
            Assert.Equal("", ss.SimpleSelect("select added_list_denom from dr_chk_items where l_chklist_items = " + ratio).Rows[0][0]);
        }
    }
}
