/*
 * Builds an ADO data-shape query from one master SQL statement and any number of child SQL
 * statements, opens it through the MSDataShape provider, and hands out the master recordset and
 * the child chapter recordsets by index or by table name. Callers set the server, database and
 * table definitions first, then call RunDataShape. Once shaping succeeds, DataIsShaped blocks
 * every setter until ClearDataShape releases the recordsets. Most methods return 0 on success and
 * -1 on failure, leaving the message for GetErrorMessage.
 */
using System;
using System.Text;
using System.Collections;
using ADODB;
namespace RennoZa
{
	public class MergeData
	{
		/// <summary>
		/// Initial capacity only; each ArrayList grows past 12 entries as children are added.
		/// </summary>
		private static int VectorCapacity=12;
		private static string [] ErrorMessage = new string [5];

		private string ServerName=new System.Text.StringBuilder().ToString();
		private string DatabaseName=new System.Text.StringBuilder().ToString();

		private ADODB.Recordset MasterRS=new ADODB.RecordsetClass();
		private string MasterTable=new System.Text.StringBuilder().ToString();
		private string MasterSQL=new System.Text.StringBuilder().ToString();

		/// <summary>
		/// ChildTable, ChildSQL and ChildRelation are parallel lists, so position i in each
		/// describes the same child. ChildRS is filled only by RunDataShape, in the same order.
		/// </summary>
		private ArrayList ChildRS=ArrayList.Synchronized(new ArrayList(VectorCapacity));
		private ArrayList ChildTable=ArrayList.Synchronized(new ArrayList(VectorCapacity));
		private ArrayList ChildSQL=ArrayList.Synchronized(new ArrayList(VectorCapacity));
		private ArrayList ChildRelation=ArrayList.Synchronized(new ArrayList(VectorCapacity));
		/// <summary>
		/// Drives both the APPEND loop and the chapter-reading loop in RunDataShape, so it must
		/// equal the length of the child lists.
		/// </summary>
		private int ChildCount=0;

		private bool DataIsShaped=false;

		private ADODB.Recordset CurrentRS=new ADODB.RecordsetClass();
		private string CurrentTable=new System.Text.StringBuilder().ToString();

		private string ErrorMessageLast=new System.Text.StringBuilder().ToString();

		//Constructor...
		public MergeData()
		{		
			ErrorMessage[0] = "[000] - Error Generating DataShape.";
			ErrorMessage[1] = "[001] - Action cannot be performed - DataShape has not been generated.";
			ErrorMessage[2] = "[002] - Invalid name passed.";
			ErrorMessage[3] = "[003] - Attempting to add duplicate table name.";
			ErrorMessage[4] = "[004] - DataShape has been generated - ClearDataShape before executing this command.";
		}

		//---Define Server...
		public virtual int SetServerName(string serverName)
		{
			// The server can change only while nothing is shaped; otherwise it returns -1 with
			// message [004] and ClearDataShape must run first.
			int ec=0;
			if (DataIsShaped)
			{
				ec=-1; ErrorMessageLast = ErrorMessage[4];
			}
			else
			{
				this.ServerName = serverName;
			}
			return ec;
		}
		public virtual string GetServerName()
		{
			return this.ServerName;
		}

		//---Define Database...
		public virtual int SetDatabaseName(string databaseName)
		{
			int ec=0;
			if (DataIsShaped)
			{
				ec=-1; ErrorMessageLast = ErrorMessage[4];
			}
			else
			{
				this.DatabaseName = databaseName;
			}
			return ec;
		}
		public virtual string GetDatabaseName()
		{
			return this.DatabaseName;
		}

		//---Define Table Names & SQL Statements...
		public virtual int ClearDefinitions()
		{
			// ChildRS is not reset here; ClearDataShape releases the recordsets.
			int ec=0;
			if (DataIsShaped)
			{
				ec=-1; ErrorMessageLast = ErrorMessage[4];
				return ec;
			}

			//---Master...
			this.MasterTable = "";
			this.MasterSQL = "";

			// Fresh lists and a zero count keep the three parallel lists aligned for the next set
			// of definitions.
			this.ChildTable = ArrayList.Synchronized(new ArrayList(VectorCapacity));
			this.ChildSQL = ArrayList.Synchronized(new ArrayList(VectorCapacity));
			this.ChildRelation = ArrayList.Synchronized(new ArrayList(VectorCapacity));
			this.ChildCount = 0;
			
			return ec;
		}
		public virtual int SetMasterTable(string tblName, string sqlText)
		{
			int ec=0;

			if (DataIsShaped)
			{
				ec=-1; ErrorMessageLast = ErrorMessage[4];
			}
			else
			{
				//check for duplicate names...
				if (ChildTable.IndexOf(tblName.ToUpper())>-1)
				{
					// A master name matching an existing child, compared upper-cased, is rejected
					// with [003]. The master itself may be replaced repeatedly.
					ec=-1; ErrorMessageLast = ErrorMessage[3];
				}
				else
				{
					//---Master...
					this.MasterTable = tblName.ToUpper();
					this.MasterSQL = sqlText;
				}
			}
			return ec;
		}
		public virtual int AddChildTable(string tblName, string sqlText, string relationText)
		{
			int ec=0;

			if (DataIsShaped)
			{
				ec=-1; ErrorMessageLast = ErrorMessage[4];
				return ec;
			}

			//check for duplicate names...
			if (this.MasterTable.ToUpper().Equals(tblName.ToUpper()) ||
				ChildTable.IndexOf(tblName.ToUpper())>-1)
			{
				// Names are stored upper-cased, so adding "orders" after "Orders" is rejected here
				// as a duplicate.
				ec=-1; ErrorMessageLast = ErrorMessage[3];
				return ec;
			}	
					
			//---Children...
			ChildCount++;
			// Upper-casing here lets the IndexOf lookups in SetCurrentTable and GetRS match
			// whatever casing the caller uses.
			this.ChildTable.Add(new StringBuilder(tblName.ToUpper()).ToString());
			this.ChildSQL.Add(new StringBuilder(sqlText).ToString());
			this.ChildRelation.Add(new StringBuilder(relationText).ToString());

			return ec;
		}
		public virtual int GetChildCount()
		{
			return this.ChildCount;
		}

		//---Define Data Shape...
		public virtual int ClearDataShape()
		{
			int ec=0;

			// With nothing shaped there is nothing to release, so the call succeeds as a no-op.
			if (DataIsShaped==false) return ec;

			this.MasterRS = new RecordsetClass();

			this.ChildRS=ArrayList.Synchronized(new ArrayList(VectorCapacity));

			this.CurrentTable="";
			this.CurrentRS=new RecordsetClass();

			// Clearing the flag unlocks the setters and ClearDefinitions.
			this.DataIsShaped=false;

			return ec;
		}

		public virtual string GetMasterSQL()
		{
			return this.MasterSQL;
		}

		public virtual string GetChildSQL(int tblIndex)
		{
			// tblIndex is the zero-based order in which children were added; an index out of range
			// makes ArrayList throw.
			return (string)this.ChildSQL[tblIndex];
		}

        private string GetConnectStringMerge(string OtherData, string Database)
        {
            // When Misc.Back(OtherData) yields a SERVER entry, it uses SQL login values read from
            // that same text. Otherwise it searches OtherData itself, and if still no server is
            // found, all of OtherData becomes the server name with integrated security.
            string cs = "";
            string SRV = "";
            string L = "";
            string P = "";
            string O = Misc.Back(OtherData);

            SRV = GenFunc.QueryOtherData(O, "SERVER");  //----Remote...

            if (SRV.Length == 0)
            {
                SRV = GenFunc.QueryOtherData(OtherData, "SERVER"); //---Local...
                // Switching O keeps LOGIN and PASSWORD read from the same text the server came
                // from.
                O = OtherData;
            }

            if (SRV.Length > 0)
            {
                L = GenFunc.QueryOtherData(O, "LOGIN");
                P = GenFunc.QueryOtherData(O, "PASSWORD");
                cs = @"Provider=MSDataShape;Data Provider=SQLOLEDB.1;Persist Security Info=True;User ID=" + L + ";Password="
                                    + P + ";Initial Catalog=" + Database.Trim() + ";Server=" + SRV.Trim() + ";Connect Timeout=10";
            }
            else
            {
                cs = @"Provider=MSDataShape;Data Provider=SQLOLEDB.1;Server=" + OtherData.Trim() +
                                    ";Integrated Security=SSPI;Initial Catalog=" + Database.Trim();
            }
            

            return cs;
        }

		public virtual int RunDataShape()
		{
			int ec=0;

			string ChapterText=new StringBuilder().ToString();

			StringBuilder shapeCmd=new StringBuilder();

			//---Connect to Database...
            string Cs = new StringBuilder(GetConnectStringMerge(this.ServerName, this.DatabaseName)).ToString();

			// Opening waits up to 60 seconds, and each command may run for up to 6000 seconds.
			ADODB.Connection Cn=new ADODB.ConnectionClass();
			Cn.ConnectionTimeout=60;
            Cn.CommandTimeout = 60 * 100;
			Cn.Open(Cs,"","",0);


			MasterRS.StayInSync=true;
			MasterRS.CacheSize=100;

			//---Generate Shape Command String...
			shapeCmd.Append ("SHAPE {" + MasterSQL + "}");
			
			//---Append Children...
			if (ChildCount>0)
			{
				// With two children this builds "SHAPE {m}APPEND ({c1} RELATE r1), ({c2} RELATE
				// r2), ". Trimming two characters then drops the trailing ", ".
				shapeCmd.Append ("APPEND ");
				for (int Index=0; Index<ChildCount; Index++)
				{
					shapeCmd.Append ("({" + ChildSQL[Index] + "} RELATE " + ChildRelation[Index] + "), ");
				}
				shapeCmd.Length-=2;
			}

			//---Open Master...
			MasterRS.Open(shapeCmd.ToString(),Cn,CursorTypeEnum.adOpenForwardOnly,LockTypeEnum.adLockReadOnly,0);

			// An empty master result returns -1 without setting ErrorMessageLast, and DataIsShaped
			// stays false.
			if (MasterRS.EOF)
			{
				ec=-1;
			}
			else
			{
				for (int Index=0; Index<ChildCount; Index++)
				{
					// Child i (zero-based) is read from column Chapter{i+1} of the first master
					// row, so this lookup depends on these column names.
					ChapterText="Chapter" + Convert.ToString(Index+1);
					ChildRS.Add(MasterRS.Fields[ChapterText].Value);
				}

				DataIsShaped=true;
			}

			return ec;
		}

        public virtual bool GetIsDataShaped() { return this.DataIsShaped; }
		//---Access Table Records...
		public virtual int SetCurrentTable(int tblIndex)
		{
			int ec=0;
			if (DataIsShaped)
			{
				// The value -1 selects the master and other values index children. When nothing is
				// shaped, this overload returns 0 and leaves the selection unchanged.
				if (tblIndex==-1)
				{
					CurrentRS = MasterRS;
					CurrentTable = MasterTable.ToUpper();
				}
				else
				{
					CurrentRS = (ADODB.Recordset)ChildRS[tblIndex];
					CurrentTable = (string)ChildTable[tblIndex];
					CurrentTable = CurrentTable.ToUpper();
				}
			}
			return ec;
		}

		public virtual int SetCurrentTable(string tblName)
		{
			int ec=0;
			if (DataIsShaped)
			{			
				if (tblName.ToUpper().Equals(MasterTable.ToUpper()))
				{
					CurrentRS = MasterRS;
					CurrentTable = MasterTable.ToUpper();
				}
				else
				{
					int idx=ChildTable.IndexOf(tblName.ToUpper());
					if (idx>-1)
					{
						CurrentRS = (ADODB.Recordset)ChildRS[idx];
						CurrentTable = (string)ChildTable[idx];
						CurrentTable=CurrentTable.ToUpper();
					}
					else
					{
						// An unknown name clears the selection, sets message [002] and returns -1.
						CurrentRS=null;
						CurrentTable="";
						ErrorMessageLast = ErrorMessage[2];
						ec=-1;
					}
				}
			}
			else
			{
				// The string overload reports an unshaped state with [001], unlike the index
				// overload.
				CurrentRS=null;
				CurrentTable="";
				ErrorMessageLast = ErrorMessage[1];
				ec=-1;
			}
			return ec;
		}

		public virtual string GetCurrentTable()
		{
			return this.CurrentTable;
		}

		public virtual ADODB.Recordset GetCurrentRS()
		{
			return this.CurrentRS;
		}

		public virtual ADODB.Recordset GetRS(int tblIndex)
		{
			// No DataIsShaped check is made. Before shaping, -1 returns the unopened master
			// recordset and any child index throws.
			if (tblIndex==-1)
			{
				return MasterRS;
			}
			else
			{
				return (ADODB.Recordset)ChildRS[tblIndex];
			}
		}

		public virtual ADODB.Recordset GetRS(string tblName)
		{
			if (tblName.ToUpper().Equals(MasterTable.ToUpper()))
			{
				// For the master name only CurrentTable is updated; CurrentRS keeps its previous
				// value.
				CurrentTable=MasterTable.ToUpper();
				return MasterRS;
			}
			else
			{
				int idx=ChildTable.IndexOf(tblName.ToUpper());
				if (idx>-1)
				{
					return (ADODB.Recordset)ChildRS[idx];
				}
				else
				{
					// An unknown name returns null without setting an error message.
					return null;
				}
			}
		}

		public virtual string GetErrorMessage()
		{
			// A successful call never clears this message, so it may describe an earlier failure.
			return this.ErrorMessageLast;
		}
	}
}
