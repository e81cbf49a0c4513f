/*
 * Gives a pixel-data receive event its association and the dataset being received, and
 * ReceiveToDisk writes that dataset to a file through DicomDataSet.SaveToFile.
 */
namespace WelroVo.EventArguments
{
    public class ReceivingPixelDataArgs
    {
        readonly DicomAssociation current;
        readonly DicomDataSet dataset;

        internal ReceivingPixelDataArgs(DicomAssociation association, DicomDataSet dataSet)
        {
            this.current = association;
            this.dataset = dataSet;
        }

        public DicomAssociation Association
        {
            get
            {
                return current;
            }
        }

        public DicomDataSet Dataset
        {
            get
            {
                return this.dataset;
            }
        }

        /// <summary>
        /// Saves the dataset as it stands when called, using the file name exactly as given.
        /// </summary>
        public void ReceiveToDisk(string FileName) 
        {
            Dataset.SaveToFile(FileName);
        }
    }
}
