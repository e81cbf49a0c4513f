/*
 * A mutable holder that gives a handler the basic offset table and fragment streams of
 * encapsulated data. The handler sets Modified when it replaces them. DataSet names the dataset
 * they belong to and can only be set inside the library.
 */
using System.Collections.Generic;
using System.IO;

namespace WelroVo.EventArguments
{
    public class ValidateFragmentsArgs
    {
        uint[] offsets;

        List<List<Stream>> value;

        /// <summary>
        /// Backs Modified and is false until a handler sets it.
        /// </summary>
        bool done;

        DicomDataSet current;

        public uint[] BasicOffsetTable
        {
            get
            {
                return offsets;
            }
            set
            {
                offsets = value;
            }
        }


        public List<List<Stream>> Fragments
        {
            get
            {
                return this.value;
            }
            set
            {
                this.value = value;
            }
        }

        public bool Modified
        {
            get
            {
                return done;
            }
            set
            {
                done = value;
            }
        }

        public DicomDataSet DataSet
        {
            get
            {
                return this.current;
            }
            internal set
            {
                this.current = value;
            }
        }
    }
}
