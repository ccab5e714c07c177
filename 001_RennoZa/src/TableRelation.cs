using System;
using System.Linq;

namespace RennoZa
{
    // used for "joins" in data retrieval from multiple dbf files
    public class TableRelation
    {
        public String RelationName { get; set; } // MellavexMaps: eMaps.rsName
        public String ParentTable { get; set; } // MellavexMaps: eMaps.dbfName
        public String ParentLink { get; set; } // MellavexMaps: eMaps.link
        public String ChildTable { get; set; } // MellavexMaps: eMaps.dbfName
        public String ChildLink { get; set; } // MellavexMaps: eMaps.link

        /// <summary>
        /// Values are stored as given, with no trimming or case change, unlike ExportVariable.init.
        /// </summary>
        public TableRelation( String name, String parent, String pLink, String child, String cLink )
        {
            this.RelationName = name;
            this.ParentTable = parent;
            this.ParentLink = pLink;
            this.ChildTable = child;
            this.ChildLink = cLink;
        }//constructor

        /// <summary>
        /// Returns only the relation name, so that is what shows when the object is printed or
        /// listed.
        /// </summary>
        public override String ToString()
        {
            return this.RelationName;
        }//ToString

    }//classTableRelation
}
