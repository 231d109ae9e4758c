/*
 * Loads, edits and saves a label file in which each line is a tab-separated entry kept as a string
 * array. One constructor only records the default path under the install directory; the other also
 * reads every line of the given file. AddLabel appends entries with a new first field. WriteToFile
 * and ToString emit the first three fields of each entry.
 */
using System;
using System.IO;
using System.Collections;
using IxmeZo.Utility.SnfsCommonUtil;
namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    internal class LabelFile
    {
        private ArrayList m_labelsList;
        private string m_filePath;

        public LabelFile()
        {
            // Set file path
            m_filePath = CvfsUtils.GetSnfsInstallDir() + "\\config\\cvlabels";

            // set array list
            m_labelsList = new ArrayList();
        }

        /// <summary>
        /// Each line has trailing spaces removed and is split on tabs by Utils.Split. Entries are
        /// kept as read, even with fewer than three fields, so a short line only fails later when
        /// written. Read errors propagate to the caller, and the reader is closed in every case.
        /// </summary>
        public LabelFile(string filePath)
        {
            // Set file path
            m_filePath = filePath;

            // set array list
            m_labelsList = new ArrayList();

            StreamReader reader = null;

            try
            {
                reader = new StreamReader(filePath);
                String line = reader.ReadLine();
                while (line != null)
                {
                    string[] newLabel = Utils.Split(line.TrimEnd(" ".ToCharArray()), "\t");
                    if (newLabel.Length > 0) // not a blank line
                        m_labelsList.Add(newLabel);

                    line = reader.ReadLine();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        /// <summary>
        /// An entry needs at least three fields. An entry whose first field matches an existing
        /// one, compared case-sensitively, is ignored rather than replacing it.
        /// </summary>
        public void AddLabel(string[] newLabel)
        {
            // Ensure the new label has the right format
            if (newLabel.Length < 3)
            {
                throw new Exception("Invalid disk label.");
            }

            foreach (String[] existingLabel in m_labelsList)
            {
                if (existingLabel[0].Equals(newLabel[0]))
                {
                    // Label already exist.
                    return;
                }
            }
            m_labelsList.Add(newLabel);
        }

        public ArrayList GetLabels()
        {
            return m_labelsList;
        }

        public int GetNumOfLabels()
        {
            return m_labelsList.Count;
        }

        public void WriteToFile()
        {
            // create streamwriter.
            System.IO.StreamWriter sw = null;

            // All entries are checked before the writer is created, so a short entry throws
            // without truncating the existing file.
            try
            {
                foreach (String[] label in m_labelsList)
                {
                    if (label.Length < 3)
                    {
                        throw new Exception("Invalid label found when update the cvlabels file.");
                    }
                }
                // Passing false means the file is overwritten rather than appended to; fields past
                // the third are dropped.
                sw = new System.IO.StreamWriter(m_filePath, false);

                foreach (String[] label in m_labelsList)
                {
                    String line = label[0] + "\t" + label[1] + "\t" + label[2];
                    sw.WriteLine(line);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }
        public override String ToString()
        {
            String strLabels = "";

            foreach (string[] label in m_labelsList)
            {
                if (label.Length < 3)
                {
                    throw new Exception("Invalid label found when update the cvlabels file.");
                }
                strLabels = strLabels + label[0] + "\t" + label[1] + "\t" + label[2] + "\r\n";
            }

            return strLabels;
        }
    }
}
