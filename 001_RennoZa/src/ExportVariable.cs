/*
 * Holds one row of map settings read from an ADODB Recordset; every field starts as an empty
 * string, false or zero until init copies in the current record. Text columns are trimmed, and
 * dbf_name, rsfield, rsName and f_mat are also upper-cased, while the other strings keep their
 * case.
 */
using System;
using System.Linq;
using ADODB;

namespace RennoZa
{
    // holds data from MellavexMaps needed for determining export values
    public class ExportVariable
    {
        public String link = "";
        public String dbf_name = "";
        public String rsfield = "";
        public String rsName = "";
        public String command = "";
        public String vfilter = "";
        public String fill_value = "";
        public bool isTypeFirst = false;
        public String AMOD = "";
        public String hl7_structure = "";
        public bool newHL7Field = false;
        public bool newHL7Comp = false;
        public bool repeating = false;
        public int occurs = 0;
        public String delim_char = "";
        public int l_maps = 0;
        public String f_mat = "";
        public String appendText = "";
        public bool appendcounter = false;


        public ExportVariable()
        {
        }//constructor

        // load map data from an MellavexMaps db rs into class
        public void init(Recordset myRS)
        {
            // At EOF nothing is read, so the fields keep their defaults or any values from an
            // earlier init call.
            if (!myRS.EOF)
            {
                this.link = myRS.Fields["link"].Value.ToString().Trim();
                this.dbf_name = myRS.Fields["dbf_name"].Value.ToString().Trim().ToUpper();
                this.rsfield = myRS.Fields["rsfield"].Value.ToString().Trim().ToUpper();
                this.rsName = myRS.Fields["rsName"].Value.ToString().Trim().ToUpper();
                this.command = myRS.Fields["command"].Value.ToString().Trim();
                this.vfilter = myRS.Fields["vfilter"].Value.ToString().Trim();
                this.fill_value = myRS.Fields["fill_value"].Value.ToString().Trim();
                // Boolean.Parse throws FormatException on empty or non-boolean text, which stops
                // init part way with the earlier fields already assigned.
                this.isTypeFirst = Boolean.Parse(myRS.Fields["isTypeFirst"].Value.ToString());
                this.AMOD = myRS.Fields["AMOD"].Value.ToString().Trim();
                this.hl7_structure = myRS.Fields["hl7_structure"].Value.ToString().Trim();
                this.newHL7Field = Boolean.Parse(myRS.Fields["newHL7Field"].Value.ToString());
                this.newHL7Comp = Boolean.Parse(myRS.Fields["newHL7Comp"].Value.ToString());
                this.repeating = Boolean.Parse(myRS.Fields["repeating"].Value.ToString());
                // Int32.Parse throws on empty or non-numeric text, unlike the TryParse used for
                // l_maps.
                this.occurs = Int32.Parse(myRS.Fields["occurs"].Value.ToString());
                this.delim_char = myRS.Fields["delim_char"].Value.ToString().Trim();
                // TryParse sets l_maps to 0 when the column is empty or non-numeric instead of
                // throwing.
                Int32.TryParse(myRS.Fields["l_maps"].Value.ToString(), out this.l_maps);
                this.f_mat = myRS.Fields["f_mat"].Value.ToString().Trim().ToUpper();
                this.appendText = myRS.Fields["appendText"].Value.ToString().Trim();
                this.appendcounter = Boolean.Parse(myRS.Fields["appendcounter"].Value.ToString());
            }
        }//init

    }//class ExportVariable

}
