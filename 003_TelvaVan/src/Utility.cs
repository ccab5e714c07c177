/*
 * Searches, overwrites and replaces byte patterns in arrays, writes bytes to a file, and merges
 * rows from one DataTable into another by an identity column. IndexOf and Replace share one scan:
 * test each start position against the pattern's first byte, then compare the rest. Stuff edits
 * the array in place, while Replace swaps in a new array through ref. MergeDataTableChanges sends
 * each non-key column through SetFieldIfChanged.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;

namespace TelvaVan
{

	/// <summary>
	/// Summary description for Utility.
	/// </summary>
	public class Utility
	{
		public static void Stuff( ref byte[] source, int iStart, int iLength, byte[] newValue ) 
		{ 
			// Writing past the end of source throws IndexOutOfRangeException partway, after the
			// earlier bytes are already written.
			if(iLength != newValue.Length)
				throw new System.ApplicationException("Utility: Stuff() -- routine only handles simple case where iLength equals newValue.Length; Upgrade routine when the length of the replace value is different from the replacement target zone");

			for( int c=0; c<iLength; c++ ) source[iStart+c]=newValue[c];
		}

		public static void WriteBinaryFile( string fileName, byte[] fileContents  )
		{
			// FileMode.Create truncates an existing file; closing the writer also closes the
			// stream.
			FileStream fsVideoFile = new FileStream( fileName, FileMode.Create); 
			BinaryWriter bwVideoFile = new BinaryWriter( fsVideoFile ); 
			bwVideoFile.Write( fileContents );		
			bwVideoFile.Close();
			fsVideoFile.Close();
		}

		public static int IndexOf( byte[] source, byte[] pattern)
		{
			int intRetval = -1;

			if( pattern.Length > 0 )
			{
				byte startChar = pattern[0];
				// The bound is the last position where the whole pattern fits, so source[c+c2]
				// never overruns; a 5-byte source and 2-byte pattern give c from 0 to 3. An empty
				// pattern returns -1.
				for( int c=0; c < source.Length - pattern.Length + 1; c++ )
				{
					if( source[c] == startChar )
					{
						bool blnMatch = true;	
						for( int c2=1; c2 < pattern.Length && blnMatch ; c2++ )
						{
							blnMatch = source[c+c2]==pattern[c2];
						}
						if( blnMatch == true)
						{
							intRetval = c;
							break;
						}
					}
				}
			}

			return intRetval;
		}

		public static int IndexOf( byte[] source, byte[] pattern, int start)
		{
			int intRetval = -1;

			if( pattern.Length > 0 )
			{
				byte startChar = pattern[0];
				// Same scan, starting at start; a start past the last fitting position returns -1.
				for( int c=start; c < source.Length - pattern.Length + 1; c++ )
				{
					if( source[c] == startChar )
					{
						bool blnMatch = true;	
						for( int c2=1; c2 < pattern.Length && blnMatch ; c2++ )
						{
							blnMatch = source[c+c2]==pattern[c2];
						}
						if( blnMatch == true)
						{
							intRetval = c;
							break;
						}
					}
				}
			}

			return intRetval;
		}


		public static int Replace( ref byte[] source, byte[] oldValue, byte[] newValue )
		{

			//  --  First, scan the array to find all instances of oldvalue 
			ArrayList arMatchLocations = new ArrayList();
			if( oldValue.Length > 0 )
			{
				byte startChar = oldValue[0];
				for( int c=0; c < source.Length - oldValue.Length + 1; c++ )
				{
					if( source[c] == startChar )
					{
						bool blnMatch = true;	
						for( int c2=1; c2 < oldValue.Length && blnMatch ; c2++ )
						{
							blnMatch = source[c+c2]==oldValue[c2];
						}
						if( blnMatch == true)
						{
							arMatchLocations.Add( c );
							// Skipping past a match keeps matches from overlapping: in {1,1,1}
							// with oldValue {1,1}, only position 0 matches.
							c += oldValue.Length - 1;
						}
					}
				}

				//  --  Second, create new array 
				if( arMatchLocations.Count > 0 )
				{
					// Each match changes the length by newValue.Length - oldValue.Length; 10 bytes
					// with two 3-byte matches replaced by 1 byte gives 10 + (1-3)*2 = 6.
					byte[] newArray = new byte[ source.Length + (newValue.Length-oldValue.Length)*arMatchLocations.Count ];

					int sourceC = 0;
					int newArrayC = 0;
					foreach( int loc in arMatchLocations )
					{
						while( sourceC < loc ) newArray[newArrayC++] = source[sourceC++];	//  --  copy up to the point at which a replacement is to occur
						for( int c=0; c < newValue.Length; c++ )
							newArray[newArrayC++] = newValue[c];		//  --  replace the oldValue with the newValue
						sourceC += oldValue.Length;
					}
					while( sourceC < source.Length ) newArray[newArrayC++] = source[sourceC++];	//  --  copy the rest of the source

					//  --  Third, assign the new value to the source
					source = newArray;
				}
			}
			// If nothing matches, or oldValue is empty, source keeps its original array and 0 is
			// returned.
			return arMatchLocations.Count;
		}


		public static void MergeDataTableChanges( DataTable dtTarget, DataTable dtSource, string sIdentityFieldName )
		{
			bool blnAddNewRow;
			DataRow drTarget;
			string sWorkingIdentityField;
			DataRow[] drs;

			foreach( DataRow drSource in dtSource.Rows )
			{
				blnAddNewRow = false;

				// Keys are compared as trimmed text, and a blank key always adds a new row.
				sWorkingIdentityField = drSource[sIdentityFieldName].ToString().Trim();
				if( sWorkingIdentityField == "" )
				{
					blnAddNewRow = true;
					drTarget = dtTarget.NewRow();
				}
				else
				{
					// Quotes are doubled so the key stays inside the quoted filter literal.
					drs = dtTarget.Select( sIdentityFieldName + "='" + sWorkingIdentityField.Replace( "'", "''" ) + "'" );
					switch( drs.Length )
					{
						case 0:
							drTarget = dtTarget.NewRow();
							blnAddNewRow = true;
							break;
						case 1:
							drTarget = drs[0];
							break;
						default:
							throw new System.ApplicationException("MergeDataTableChanges(): Key field failed to return unique results");
					}
				}

				//  --  Now add row values to the drTarget
				foreach( DataColumn dc in dtTarget.Columns )
				{
					// The key column is never copied, and every other target column must also
					// exist in dtSource, or the indexer throws.
					if( dc.ColumnName != sIdentityFieldName)
						SetFieldIfChanged( drTarget, dc.ColumnName, drSource[dc.ColumnName] );
				}
				if( blnAddNewRow ) dtTarget.Rows.Add( drTarget );
			}
		}

		private static void SetFieldIfChanged( DataRow dr, string sFieldName, object oFieldValue )
		{
			// Writes only if the target is DBNull or the trimmed text differs, so whitespace-only
			// changes leave the row unmodified; a DBNull source reads as "" and won't overwrite a
			// blank value.
			if( dr[ sFieldName ] == DBNull.Value || dr[ sFieldName ].ToString().Trim() != oFieldValue.ToString().Trim() ) dr[ sFieldName ]=oFieldValue;


		}
	}


}
