/*
 * Holds the stripe group layout of one file system and renders it back as "[StripeGroup ...]"
 * text. The second constructor parses existing text into the meta and journal disk names, the
 * rtios rate, the stripe breadth and one disk-name list per media stripe. The first constructor
 * starts empty, and setters fill it in. ToString writes the meta or journal groups and then each
 * media stripe. Its shape depends on m_customLevel, m_isSummit, m_isRedundant and m_isK2Central.
 * m_mediaStripe is the settings block for the first media stripe. The first constructor leaves it
 * empty until SetRtios builds it.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	internal class StripeSection
	{
		/// <summary>
		/// ArrayList of ArrayLists: each inner list holds the disk names of one media stripe, in
		/// the order their Node lines are written.
		/// </summary>
		private ArrayList m_mediaStripeDisks;
		private bool m_isRedundant;
		/// <summary>
		/// 0 by default. Parsing sets 1 when there is no meta section. SetRtios accepts 0, 1 or 2,
		/// and ToString treats 1 apart from the rest.
		/// </summary>
		private int m_customLevel;
		private bool m_isSummit;
		private bool m_isK2Central;

		// Media stripe configuration entry is a str, such like:
		// Status UP
		// Exclusive No
		// MetaData Yes
		// Journal Yes
		// Read Enabled
		// Write Enabled
		// StripeBreadth 128
		// MultiPathMethod Static
		// 
		// Default settings don't have any disks in.
		private string m_mediaStripe = "";

		// Rtios rate.
		private int m_rtios = -1;

		// Meta stripe disk.
		private string m_metaStripeDisk = "";

		// Journal stripe disk.
		private string m_journalStripeDisk = "";

		// Stripe breadth for media stripe.
		private int m_mediaStripeBreadth	= 128;

		// Number of disks in each media stripe.
		private int m_numOfDisksForMediaStripe = -1;

		/// <summary>
		/// Starts with no media stripes and custom level 0. Breadth is 128, or 256 when
		/// Utils.IsK2Central reports true.
		/// </summary>
		public StripeSection( bool isSummit )
		{
			m_mediaStripeDisks = new ArrayList();
			m_customLevel = 0;
			m_isSummit = isSummit;
			m_mediaStripeBreadth = 128;

			// DEVTK3216 : SANPhysics.store appears to lack support to seperate meta and
			//	normal data when K2100r built on K2Central (Summit).
			m_isK2Central	= Utils.IsK2Central();
			if(m_isK2Central)
			{
				m_mediaStripeBreadth = 256;
			}
		}

		/// <summary>
		/// Finds each section by the index of its header and slices the text between headers. When
		/// a meta section exists, the VStripe header is expected after the journal or meta header.
		/// Otherwise a Substring length turns negative and throws.
		/// </summary>
		public StripeSection( string stripeSection, bool isRedundant, bool isSummit )
		{
			m_isRedundant = isRedundant;
			m_isSummit = isSummit;
			m_isK2Central = Utils.IsK2Central();
			m_mediaStripeDisks = new ArrayList();
			
			// Parse out the meta stripe.
			int metaIdx = stripeSection.IndexOf( "[StripeGroup MetaStripe]" );
			int journalIdx = stripeSection.IndexOf( "[StripeGroup JournalStripe]" );
			int mediaIdx = stripeSection.IndexOf( "[StripeGroup VStripe]" );
			
			string metaStripe = "";
			string mediaStripe = "";
			string journalStripe = "";
			if( metaIdx >= 0 )
			{
				if(journalIdx >= 0)
				{
					metaStripe = stripeSection.Substring( metaIdx, journalIdx - metaIdx );
					journalStripe = stripeSection.Substring( journalIdx, mediaIdx - journalIdx );
					mediaStripe = stripeSection.Substring( mediaIdx, stripeSection.Length - mediaIdx );
				}
				else
				{
					metaStripe = stripeSection.Substring( metaIdx, mediaIdx - metaIdx );
					mediaStripe = stripeSection.Substring( mediaIdx, stripeSection.Length - mediaIdx );
				}
				
				// A node line reads "Node <disk> <id>", so splitting on spaces puts the disk name
				// at index 1. For example, "Node disk7 0" gives "disk7".
				string nodeLine = Utils.GetFirstLineContains( metaStripe, "Node" );
				string[] node = nodeLine.Split(" ".ToCharArray());
				m_metaStripeDisk = node[1];

				if (journalIdx >= 0)
				{
					nodeLine = Utils.GetFirstLineContains(journalStripe, "Node");
					node = nodeLine.Split(" ".ToCharArray());
					m_journalStripeDisk = node[1];
				}else
				{
					// Without a journal section, the journal shares the meta disk. ToString then
					// writes a single combined MetaStripe group for redundant layouts.
					m_journalStripeDisk = m_metaStripeDisk;
				}
			}
			else
			{
				// With no meta header, the whole text is treated as media stripes, and custom
				// level 1 makes ToString skip writing a meta group.
				mediaStripe = stripeSection;
				m_customLevel = 1;
			}

			// Parse out rtios: ToString() writes no Rtios line for a rate of 0 or less.
			string rtiosLine = ( mediaStripe.IndexOf( "Rtios" ) >= 0 ) ? Utils.GetFirstLineContains( mediaStripe, "Rtios" ) : "Rtios 0";
			// Splitting on both space and carriage return keeps a trailing "\r" out of the number.
			// For example, "Rtios 40\r" yields 40.
			string[] itemValue = rtiosLine.Split( " \r".ToCharArray() );
			m_rtios = Convert.ToInt32( itemValue[1] );

			// Parse out the stripe breadth.
			string sbLine = Utils.GetFirstLineContains( mediaStripe, "StripeBreadth" );
			itemValue = sbLine.Split( " \r".ToCharArray() );
			m_mediaStripeBreadth = Convert.ToInt32( itemValue[1] );
			// On K2Central the parsed breadth is discarded and forced to 256.
			if(m_isK2Central)
			{
				m_mediaStripeBreadth = 256;
			}

			// Build m_mediaStripe.
			m_mediaStripe = "Status UP\r\nExclusive No\r\n";

			// The media block gets "MetaData Yes" only when neither a meta nor a journal header
			// was found. It gets "Journal Yes" only if a VStripe header exists too.
			if(metaIdx < 0 && journalIdx < 0)
			{
				m_mediaStripe += "MetaData Yes\r\n";

				if(mediaIdx >= 0)
					m_mediaStripe += "Journal Yes\r\n";
			}

			m_mediaStripe += "Read Enabled\r\nWrite Enabled\r\n" +
				"StripeBreadth " + m_mediaStripeBreadth.ToString() + "\r\n" +
				(m_rtios > 0 ? "Rtios " + m_rtios + "\r\n" : "") +
				"MultiPathMethod Static\r\n";

			// Parse out media stripes from mediaStripe.
			string[] stripes = Utils.Split( mediaStripe, "[StripeGroup" );
			// Each piece split at "[StripeGroup" becomes one disk list. The per-stripe count ends
			// up holding the size of the last piece.
			for( int i=0; i<stripes.Length; i++ )
			{
				ArrayList disks = new ArrayList();

				ArrayList nodeList = Utils.GetLinesContain( stripes[i], "Node" );
				foreach( string line in nodeList )
				{
					string[] node = line.Split( " ".ToCharArray() );
					disks.Add( node[1] );
				}

				m_numOfDisksForMediaStripe = disks.Count;
				m_mediaStripeDisks.Add( disks );
			}
		} // Constructor.

		/// <summary>
		/// Each entry is a string[] whose element 0 is a disk name. Names not already present are
		/// appended to the single media stripe, and duplicates are skipped. With no media stripes
		/// nothing is added.
		/// </summary>
		public void ExpandByBandwidth( ArrayList newDisksList )
		{
			if( newDisksList == null )
				throw new NullReferenceException( "The new disks list is null." );

			if( m_mediaStripeDisks.Count > 1 )
				throw new Exception( "There is more than one media stripe in the file system." +
					" It is not allowed to be expanded by bandwidth." );

			foreach( ArrayList stripe in m_mediaStripeDisks )
			{
				// Add new disks to this media stripe.
				foreach( string[] disk in newDisksList )
				{
					bool isDiskInStripe = false;
					foreach( string mediaDisk in stripe )
					{
						if( mediaDisk == disk[0] )
						{
							// This new disk has been in the stripe.
							isDiskInStripe = true;
							break;
						}
					}
					if( !isDiskInStripe )
					{
						stripe.Add( disk[0] );
					}
				}
				// Only the first stripe is touched. The count check above guarantees it is the
				// only one.
				break; // No need for an iterator.
			}
		} // ExpandByBandwidth().

		// Get number of disks in each media stripe.
		public int GetNumOfDisksForMediaStripe()
		{
			// Stays at -1 unless the parsing constructor ran, because neither SetMediaStripeDisks
			// overload updates it.
			if( m_numOfDisksForMediaStripe < 0 )
				throw new Exception( "The number of disks in each media stripe has not been set yet." );

			return m_numOfDisksForMediaStripe;
		}

		// Get the stripe lists which was configured in the .strip file.
		public ArrayList GetMediaStripeDisks()
		{
			return m_mediaStripeDisks;
		}

		// Get rtios rate for this file system.
		public int GetRtios()
		{
			if( m_rtios < 0 )
				throw new Exception( "The rtios rate has not been set yet." );

			return m_rtios;
		}

		// Get the stripe breadth of the media stripe.
		public int GetStripeBreadth()
		{
			return m_mediaStripeBreadth;
		}

		/// <summary>
		/// Stores the values, then rebuilds m_mediaStripe. Summit always gets MetaData and Journal
		/// flags. Levels 0 and 2 get neither, and level 1 gets both. Any other level throws after
		/// the fields are already overwritten. An Rtios line is written only for a rate above 0.
		/// </summary>
		public void SetRtios( int rtios, int customLevel, int stripeBreath )
		{
			m_rtios = rtios;
			m_customLevel = customLevel;
			m_mediaStripeBreadth = stripeBreath;

			if( m_isSummit )
			{
				m_mediaStripe = "Status UP\r\nExclusive No\r\nMetaData Yes\r\n" + "Journal Yes\r\n" + //m_isSummit is summit meta stripe have media
				"Read Enabled\r\nWrite Enabled\r\n" +
				"StripeBreadth " + m_mediaStripeBreadth.ToString() + "\r\n" +
				(m_rtios > 0 ? "Rtios " + m_rtios + "\r\n" : "") +
				"MultiPathMethod Static\r\n";
			}
			else
			{
				if (customLevel == 0 || customLevel == 2)
				{
					m_mediaStripe = "Status UP\r\nExclusive No\r\n" +
						"Read Enabled\r\nWrite Enabled\r\n" +
						"StripeBreadth " + m_mediaStripeBreadth.ToString() + "\r\n" +
						(m_rtios > 0 ? "Rtios " + m_rtios + "\r\n" : "") +
						"MultiPathMethod Static\r\n";
				}
				else
				{
					if(customLevel == 1)
					{
						// These flags use tabs. ToString's "metadata\s+yes" check still matches
						// them, while its "Journal Yes" removal does not.
						m_mediaStripe = "Status UP\r\nExclusive No\r\nMetaData\tYes\r\nJournal\tYes\r\n" +
							"Read Enabled\r\nWrite Enabled\r\n" +
							"StripeBreadth " + m_mediaStripeBreadth.ToString() + "\r\n" +
							(m_rtios > 0 ? "Rtios " + m_rtios + "\r\n" : "") +
							"MultiPathMethod Static\r\n";
					}
					else
					{
						throw new Exception("Unsupported input custom level "+customLevel+".");
					}
				}
			}
		}

		public void SetMetaStripeDisk( string metaDisk )
		{
			m_metaStripeDisk = metaDisk;
		}

		public void SetJournalStripeDisk( string journalDisk )
		{
			m_journalStripeDisk = journalDisk;
		}

		// Set media stripes disks which are different per monitoring.
		public void SetMediaStripeDisks( ArrayList mediaDisksList )
		{
			// Appends a new stripe instead of replacing the existing ones, taking element 0 of
			// each entry as the disk name.
			ArrayList mediaDisks = new ArrayList();

			foreach( string[] disk in mediaDisksList )
			{
				mediaDisks.Add( disk[0] );
			}

			m_mediaStripeDisks.Add( mediaDisks );
		}

		/// <summary>
		/// Replaces all stripes with numOfMediaStripes empty lists. It groups disks by element 4,
		/// then gives each stripe an equal slice of every group, in first-seen group order. For
		/// example, 5 disks in one group with 2 stripes gives 5/2 = 2 each. Indices 0–1 go to
		/// stripe 0 and 2–3 to stripe 1, and index 4 is placed in none.
		/// </summary>
		public void SetMediaStripeDisks( ArrayList mediaDisksList, int numOfMediaStripes, int numOfRanks )
		{
			m_mediaStripeDisks = new ArrayList();

			for( int i=0;i<numOfMediaStripes; i ++ )
			{
				m_mediaStripeDisks.Add( new ArrayList() );
			}

			Hashtable htDisks = new Hashtable();
			ArrayList fibresAllOrder = new ArrayList();
			foreach( string[] disk in mediaDisksList )
			{
				string fibreName = disk[4];
				// Drops the last four characters, so entries that differ only in that suffix land
				// in the same group. A value shorter than four characters throws.
				fibreName = fibreName.Substring( 0, ( fibreName.Length - 4 ) );

				if( !htDisks.ContainsKey( fibreName ) )
				{
					htDisks[fibreName] = new ArrayList();
					fibresAllOrder.Add( fibreName );
				}

				( ( ArrayList )htDisks[fibreName] ).Add( disk );
			}

			for( int j=0;j<numOfMediaStripes; j++ )
			{
				foreach( string fibre in fibresAllOrder )
				{
					ArrayList fibreDisks = ( ArrayList )htDisks[fibre];
					int numOfDisksInEach = fibreDisks.Count / numOfMediaStripes;
					int startIndex = j * numOfDisksInEach;
					for( int i=startIndex; i<startIndex+numOfDisksInEach; i++ )
					{
						string[] disk = ( string[] )fibreDisks[i];
						( ( ArrayList )m_mediaStripeDisks[j] ).Add( disk[0] );
					}
				}
			}
		}

		public void SetRedundant( bool isRedundant )
		{
			m_isRedundant = isRedundant;
		}

		/// <summary>
		/// Writes the meta or journal groups first, then the media stripes. The first media stripe
		/// uses m_mediaStripe unchanged. Later stripes use a copy with "Journal Yes" removed, or a
		/// rebuilt block at level 1.
		/// </summary>
		public override string ToString()
		{
			string result = "";

			// Default settings will exist at the end usually if exist with disks.
			string mediaStripeSettings = m_mediaStripe.Replace("Journal Yes\r\n", "");

			// Media strip entry.
			if( m_isK2Central )
			{
				// K2Central always gets one combined meta and journal group on m_metaStripeDisk,
				// whatever the level or redundancy.
				result = "[StripeGroup MetaStripe]\r\n" +
					"Status UP\r\nExclusive Yes\r\nMetaData Yes\r\nJournal Yes\r\n" +
						"Read Enabled\r\nWrite Enabled\r\n" +
						"StripeBreadth 256\r\nMultiPathMethod Static\r\n" +
						"Node " + m_metaStripeDisk + " 0\r\n\r\n";

			}
			else
			{
				// Level 1 writes no meta group. Extra stripes keep "MetaData Yes" only if
				// m_mediaStripe has it, checked case-insensitively with any whitespace between the
				// words.
				if(m_customLevel == 1)
				{
					string metaDataSetting = string.Empty;
					Regex metaDataRegex = new Regex("metadata\\s+yes");
					if( metaDataRegex.Match( m_mediaStripe.ToLower() ).Success )
					{
						metaDataSetting = "MetaData Yes\r\n";
					}

					result = "";
					mediaStripeSettings = "Status UP\r\nExclusive No\r\n" + metaDataSetting +
						"Read Enabled\r\nWrite Enabled\r\n" +
						"StripeBreadth " + m_mediaStripeBreadth.ToString() + "\r\n" +
						(m_rtios > 0 ? "Rtios " + m_rtios + "\r\n" : "") +
						"MultiPathMethod Static\r\n";
				}
				else
				{
					// Summit writes no meta group. The same is true for a negative level, since
					// only 0 and 2 or higher reach the branches below.
					if (!m_isSummit)
					{
						if (m_customLevel == 0 || m_customLevel >= 2)
						{
							if (m_isRedundant)
							{
								// Redundant layouts need both disk names. The same name gives one
								// combined group, while different names give separate MetaStripe
								// and JournalStripe groups.
								if (m_metaStripeDisk.Length > 0 && m_journalStripeDisk.Length > 0)
								{
									if (m_metaStripeDisk.Equals(m_journalStripeDisk))
									{
										result = "[StripeGroup MetaStripe]\r\n" +
											 "Status UP\r\nExclusive Yes\r\nMetaData Yes\r\nJournal Yes\r\n" +
											 "Read Enabled\r\nWrite Enabled\r\n" +
											 "StripeBreadth 256\r\nMultiPathMethod Static\r\n" +
											 "Node " + m_metaStripeDisk + " 0\r\n\r\n";
									}
									else
									{
										string metaGroup = "[StripeGroup MetaStripe]\r\n" +
											 "Status UP\r\nExclusive Yes\r\nMetaData Yes\r\n" +
											 "Read Enabled\r\nWrite Enabled\r\n" +
											 "StripeBreadth 256\r\nMultiPathMethod Static\r\n";

										string journalGroup = "[StripeGroup JournalStripe]\r\n" +
											 "Status UP\r\nExclusive Yes\r\nJournal Yes\r\n" +
											 "Read Enabled\r\nWrite Enabled\r\n" +
											 "StripeBreadth 256\r\nMultiPathMethod Static\r\n";

										result = metaGroup + "Node " + m_metaStripeDisk + " 0\r\n\r\n" +
											 journalGroup + "Node " + m_journalStripeDisk + " 0\r\n\r\n";
									}
								}
								else
								{
									throw new Exception("The disk is not set for either metadata stripe or journal stripe.");
								}
							}
							else
							{
								// Non-redundant layouts put the meta group on the literal node
								// "localmetadata".
								result = "[StripeGroup MetaStripe]\r\n" +
									"Status UP\r\nExclusive Yes\r\nMetaData Yes\r\nJournal Yes\r\n" +
									"Read Enabled\r\nWrite Enabled\r\n" +
									"StripeBreadth 256\r\nMultiPathMethod Static\r\n" +
									"Node localmetadata 0\r\n\r\n";
							}
						}
					}
				}
			}

			// Media stripes entries.
			int mediaStripeCount = 0;
			// The first stripe is named "VStripe" and later ones "VStripe1", "VStripe2", and so
			// on. Node IDs restart at 0 in each stripe. For example, stripes [a,b] and [c] write
			// "Node a 0" and "Node b 1", then "Node c 0".
			foreach( ArrayList mediaStripe in m_mediaStripeDisks )
			{
				// Media stripe settings.
				if( mediaStripeCount == 0 )
				{
					result += "[StripeGroup VStripe]\r\n" + m_mediaStripe;
				}
				else
				{
                    result += "[StripeGroup VStripe" + mediaStripeCount + "]\r\n" + mediaStripeSettings;
				}

				int nodeID = 0;
				// Disks in this media stripe.
				foreach( string disk in mediaStripe )
				{
					result += "Node " + disk + " " + nodeID + "\r\n";
					nodeID ++;
				}
				result += "\r\n";
				mediaStripeCount ++;
			}

			return result;
		}
	}
}
