/*
 * Holds an ordered list of DICOM data sets, and every insert, replace and remove takes a monitor
 * on the collection itself. Items are looked up or removed by instance UID with a linear scan.
 * Items can be loaded from files, byte arrays, streams or JSON, and MIME-typed streams are turned
 * into a collection by FromStream. The collection can be cloned shallowly or deeply, and its
 * contents can be sent over one association. MakeKOS builds a key object selection document that
 * references every item, grouping them by study and then by series.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using WelroVo.UIDs;
using WelroVo.Enums;
using WelroVo.Validation;
using System;
using System.IO;
namespace WelroVo
{
    /// <summary>
    /// Collection of data sets whose Collection&lt;T&gt; mutation hooks are overridden so that Add,
    /// Insert, Remove and the index setter all run under the lock returned by SyncRoot.
    /// </summary>
    public class DicomDataSetCollection : Collection<DicomDataSet>, System.Collections.ICollection, System.Collections.IEnumerable, ICloneable, IDisposable
    {
        #region declarations
        private object tag = default;
        #endregion

        #region properties

        /// <summary>
        /// Caller-owned value that the class stores but never reads.
        /// </summary>
        public object Tag
        {
            get
            {
                return tag;
            }

            set
            {
                tag = value;
            }
        }


        /// <summary>
        /// Returns the collection itself, so outside code that locks SyncRoot shares one monitor
        /// with InsertItem, RemoveItem, SetItem and Clone.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Despite the name, this collects SOPClass values, not instance UIDs, and rebuilds the
        /// array on every read. Duplicates are skipped with a linear Contains, so items with
        /// classes A, B, A yield [A, B].
        /// </summary>
        public string[] SopUIDList
        {
            get
            {
                var SOPList = new List<string>();
                foreach (var Dataset in this)
                {
                    if (!SOPList.Contains(Dataset.SOPClass))
                    {
                        SOPList.Add(Dataset.SOPClass);
                    }
                }
                return SOPList.ToArray();
            }

        }
        #endregion

        #region fields
        internal Dictionary<DicomDataSet, long> DataSetIds = new Dictionary<DicomDataSet, long>();
        internal Dictionary<long, DicomDataSet> DataSetsById = new Dictionary<long, DicomDataSet>();
        #endregion

        #region methods 

        public DicomDataSetCollection() { }

        /// <summary>
        /// Takes the lock so the item list cannot change while it is copied. A shallow copy is
        /// MemberwiseClone, so the clone refers to the same inner item list, Tag and dictionaries
        /// as this instance. A deep copy builds a new collection and adds Clone(true) of each data
        /// set.
        /// </summary>
        public virtual object Clone(bool Deep)
        {
            DicomDataSetCollection tempCollection = default;
            IEnumerator<DicomDataSet> enumerator = default;
            object returnValue = default;
            object _lock = SyncRoot;
            bool lockWasTaken = false;
            try
            {
                System.Threading.Monitor.Enter(_lock, ref lockWasTaken);
                if (Deep == false)
                {
                    tempCollection = MemberwiseClone() as DicomDataSetCollection;
                }
                else
                {
                    tempCollection = new DicomDataSetCollection();
                    using (enumerator = GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var fromDataSet = enumerator.Current;
                            // Adding to tempCollection locks tempCollection's own SyncRoot, not
                            // this one, so no second monitor on the same object is involved.
                            tempCollection.Add(fromDataSet.Clone(Deep) as DicomDataSet);
                        }
                    }
                }

                returnValue = tempCollection;
            }
            finally
            {
                // Exit runs only if Enter actually acquired the monitor, so a failed Enter does
                // not cause an exit on an unowned lock.
                if (lockWasTaken) System.Threading.Monitor.Exit(_lock);
            }

            return returnValue;
        }

        /// <summary>
        /// The parameterless clone is shallow.
        /// </summary>
        public virtual object Clone()
        {
            return Clone(false);
        }

        /// <summary>
        /// Returns the first item whose InstanceUID equals the argument (ordinal string equality),
        /// or null when no item matches, including on an empty collection.
        /// </summary>
        public DicomDataSet this[string InstanceUID]
        {
            get
            {
                DicomDataSet ret = null;
                foreach (DicomDataSet Dataset in this)
                {
                    if (Dataset.InstanceUID == InstanceUID)
                    {
                        ret = Dataset;
                        break;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Removes only the first matching item and does nothing when none matches.
        /// </summary>
        public void Remove(string InstanceUID)
        {
            foreach (DicomDataSet Dataset in this)
            {
                if (Dataset.InstanceUID == InstanceUID)
                {
                    base.Remove(Dataset);
                    // The break must follow the removal, because the next MoveNext on the
                    // now-modified list would throw InvalidOperationException.
                    break;
                }
            }
        }

        /// <summary>
        /// The content type must match one of the three strings exactly, so a value with parameters
        /// or different casing returns null. Only the JSON branch can produce more than one data
        /// set.
        /// </summary>
        internal static DicomDataSetCollection FromStream(Stream stream, string contentType)
        {
            switch (contentType)
            {
                case "application/dicom":
                    return new DicomDataSetCollection() { new DicomDataSet(stream, (ReadBehaviours)null) };


                case "application/dicom+json":
                    var jsonColl = new DicomDataSetCollection();
                    jsonColl.ReadJson(stream, null);
                    return jsonColl;

                case "application/dicom+xml":
                    var ds = new DicomDataSet();
                    ds.ReadXml(stream, null);
                    return new DicomDataSetCollection() { ds };



                default:
                    return null;
            }
        }


        /// <summary>
        /// Proposes one presentation context per distinct SOP class, then opens the association and
        /// sends all items. It returns each returned command's Status in the order the commands
        /// came back, so the array length equals the number of responses, not the number of items.
        /// The using block disposes the association even when Open or sending throws.
        /// </summary>
        public int[] Send(string Node, int Port, string CallingAE, string CalledAE)
        {
            int[] StatusList = default;
            using (var Association = new DicomAssociation())
            {
                for (var i = 0; i <= SopUIDList.Length - 1; i++)
                    Association.RequestedContexts.Add(SopUIDList[i]);
                Association.Open(Node, Port, CallingAE, CalledAE);
                Association.SendInstances(this);
                StatusList = DicomMediaUtilities.CreateInt32Array(Association.ReturnedCommands.Count);
                for (var i = 0; i <= Association.ReturnedCommands.Count - 1; i++)
                    StatusList[i] = Association.ReturnedCommands[i].Status;
            }

            return StatusList;
        }

        /// <summary>
        /// Every insertion path, including Add and the base.Add calls in the Read overloads, ends
        /// here and runs under the SyncRoot lock.
        /// </summary>
        protected override void InsertItem(int index, DicomDataSet item)
        {
            object _lock = SyncRoot;
            bool lockWasTaken = false;
            try
            {
                System.Threading.Monitor.Enter(_lock, ref lockWasTaken);
                base.InsertItem(index, item);
            }
            finally
            {
                if (lockWasTaken)
                    System.Threading.Monitor.Exit(_lock);
            }

        }

        /// <summary>
        /// Reached from Remove(item), RemoveAt and Remove(string). The lock is held only for this
        /// single removal, not for the scan that found the item.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            object _lock = SyncRoot;
            bool lockWasTaken = false;
            try
            {
                System.Threading.Monitor.Enter(_lock, ref lockWasTaken);
                base.RemoveItem(index);
            }
            finally
            {
                if (lockWasTaken)
                    System.Threading.Monitor.Exit(_lock);
            }

        }

        /// <summary>
        /// Index-setter replacements go through the same lock as inserts and removals.
        /// </summary>
        protected override void SetItem(int index, DicomDataSet item)
        {
            object _lock = SyncRoot;
            bool lockWasTaken = false;
            try
            {
                System.Threading.Monitor.Enter(_lock, ref lockWasTaken);
                base.SetItem(index, item);
            }
            finally
            {
                if (lockWasTaken)
                    System.Threading.Monitor.Exit(_lock);
            }
        }


        /// <summary>
        /// Parses the file into a new data set, appends it, and returns it so the caller can use it
        /// without searching.
        /// </summary>
        public DicomDataSet Read(string FileName)
        {
            var ds = new DicomDataSet(FileName, (ReadBehaviours)null);
            base.Add(ds);
            return ds;
        }

        public DicomDataSet Read(byte[] Array)
        {
            var ds = new DicomDataSet(Array, (ReadBehaviours)null);
            base.Add(ds);
            return ds;
        }

        /// <summary>
        /// Files are read into a separate collection first and appended only after all of them
        /// parse. If any file throws, nothing is added to this collection. The returned collection
        /// holds just the newly read items.
        /// </summary>
        public DicomDataSetCollection Read(IEnumerable<string> FileNames)
        {
            var coll = new DicomDataSetCollection();
            foreach (string FileName in FileNames)
                coll.Read(FileName);
            Add(coll);
            return coll;
        }

        public DicomDataSet Read(Stream Stream)
        {
            var ds = new DicomDataSet(Stream, (ReadBehaviours)null);
            base.Add(ds);
            return ds;
        }


        /// <summary>
        /// Appends items in enumeration order, each one through InsertItem and its lock.
        /// </summary>
        public void Add(IEnumerable<DicomDataSet> value)
        {
            foreach (var Dataset in value)
                base.Add(Dataset);
        }

        /// <summary>
        /// Nothing is released; the method exists so the collection satisfies IDisposable and can
        /// sit in a using block.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Returns null for an empty collection. Patient and study attributes are copied from the
        /// first item only, even when the items span several studies.
        /// </summary>
        public DicomDataSet MakeKOS(string RetrieveLocationUID, string RetrieveAET)
        {
            if (Count == 0)
            {
                return null;
            }

            var KOS = new DicomDataSet();
            var firstDataset = this[0];
            // Validation is switched off so the document can be built up attribute by attribute
            // without partial states being rejected.
            KOS.ValidationOptions = ValidationOptions.None;
            KOS.SOPClass = SOPClasses.KeyObjectSelectionDocument;
            if (string.IsNullOrEmpty(firstDataset.StudyUID))
            {
                // A first item with no study UID raises error 560, because the document's StudyUID
                // is taken from it.
                throw new DicomException(560);
            }
            else
            {
                KOS.StudyUID = firstDataset.StudyUID;
            }

            // Series and instance UIDs are freshly generated, so each call yields a distinct
            // document.
            KOS.SeriesUID = DicomGlobal.NewUID();
            KOS.InstanceUID = DicomGlobal.NewUID();
            KOS.Add(Keyword.PatientName, firstDataset[Keyword.PatientName].Value);
            KOS.Add(Keyword.PatientID, firstDataset[Keyword.PatientID].Value);
            KOS.Add(Keyword.PatientBirthDate, firstDataset[Keyword.PatientBirthDate].Value);
            KOS.Add(Keyword.PatientSex, firstDataset[Keyword.PatientSex].Value);
            KOS.Add(Keyword.SpecificCharacterSet, "ISO_IR 100");
            // DateTime.Now is read separately for each date and time attribute, so these values
            // can differ slightly from one another.
            KOS.Add(Keyword.InstanceCreationDate, System.DateTime.Now);
            KOS.Add(Keyword.InstanceCreationTime, System.DateTime.Now);
            KOS.AddEmptyAttribute(Keyword.InstitutionName);
            KOS.Add(Keyword.StationName, "");
            KOS.Add(Keyword.SeriesDescription, firstDataset.SeriesDescription);
            KOS.Add(Keyword.ManufacturerModelName, "");
            KOS.Add(Keyword.StudyDate, firstDataset[Keyword.StudyDate].Value);
            KOS.Add(Keyword.StudyTime, firstDataset[Keyword.StudyTime].Value);
            KOS.Add(Keyword.AccessionNumber, firstDataset[Keyword.AccessionNumber].Value);
            KOS.Add(Keyword.StudyDescription, firstDataset[Keyword.StudyDescription].Value);
            // Wraps the single retrieve AE title in an array for the multi-valued RetrieveAETitle
            // attribute.
            string[] RetrieveAETs = { RetrieveAET };
            KOS.Add(Keyword.ReferringPhysicianName, firstDataset[Keyword.ReferringPhysicianName].Value);
            KOS.Add(Keyword.StudyID, firstDataset[Keyword.StudyID].Value);
            KOS.Add(Keyword.Manufacturer, "");
            KOS.Add(Keyword.ValueType, "CONTAINER");
            KOS.Add(Keyword.ContinuityOfContent, "SEPARATE");
            // The concept name sequence holds exactly one coded item, which titles the document
            // "Manifest".
            var conceptNameCodeSequence = new DicomDataSetCollection();
            var conceptNameCodeSequence1 = new DicomDataSet();
            conceptNameCodeSequence1.Add(Keyword.CodeValue, "113030");
            conceptNameCodeSequence1.Add(Keyword.CodingSchemeDesignator, "DCM");
            conceptNameCodeSequence1.Add(Keyword.CodeMeaning, "Manifest");
            KOS.Add(Keyword.ConceptNameCodeSequence, conceptNameCodeSequence);
            conceptNameCodeSequence.Add(conceptNameCodeSequence1);
            KOS.Add(Keyword.InstanceNumber, 1);
            KOS.Add(Keyword.SeriesNumber, 1);
            KOS.Add(Keyword.ContentDate, System.DateTime.Now.Date);
            KOS.Add(Keyword.ContentTime, System.DateTime.Now);
            // One evidence item is built per distinct StudyUID. For example, three items where two
            // are in study S1 and one is in S2 give two evidence entries.
            var studyuidlist = this.studyUIDSeriesUIDInstanceUIDDict(this, QueryLevel.STUDY);
            var currentRequestedProcedureEvidenceSequence = new DicomDataSetCollection();
            foreach (var kvp in studyuidlist)
                currentRequestedProcedureEvidenceSequence.Add(populateCurrentRequestedVisit(RetrieveLocationUID, RetrieveAETs, kvp.Value));
            KOS.Add(Keyword.CurrentRequestedProcedureEvidenceSequence, currentRequestedProcedureEvidenceSequence);
            var ContentSequence = new DicomDataSetCollection();
            // One CONTAINS/IMAGE content item is added per data set, in collection order, whatever
            // its SOP class.
            foreach (DicomDataSet item in this)
            {
                var ContentSequence1 = new DicomDataSet();
                ContentSequence1.Add(Keyword.RelationshipType, "CONTAINS");
                ContentSequence1.Add(Keyword.ValueType, "IMAGE");
                ContentSequence.Add(ContentSequence1);
                var ReferenceSOPSequence1 = new DicomDataSetCollection();
                var ReferenceSOPSequence2 = new DicomDataSet();
                ReferenceSOPSequence2.Add(Keyword.ReferencedSOPClassUID, item.SOPClass);
                ReferenceSOPSequence2.Add(Keyword.ReferencedSOPInstanceUID, item.InstanceUID);
                ContentSequence1.Add(Keyword.ReferencedSOPSequence, ReferenceSOPSequence1);
                ReferenceSOPSequence1.Add(ReferenceSOPSequence2);
            }

            KOS.Add(Keyword.ContentSequence, ContentSequence);
            KOS.Add(Keyword.Modality, "KO");
            KOS.Add(Keyword.ReferencedPerformedProcedureStepSequence, firstDataset[Keyword.ReferencedPerformedProcedureStepSequence].Value);
            KOS.Add(Keyword.SeriesDate, System.DateTime.Now.Date);
            KOS.Add(Keyword.SeriesTime, System.DateTime.Now);

            return KOS;
        }

        /// <summary>
        /// Builds the evidence entry for one study group. The group always has at least one item,
        /// so reading incolldataset[0] is valid. Each series gets the retrieve AE titles, the
        /// location UID written with an explicit "UI" representation, and one reference per
        /// instance.
        /// </summary>
        private DicomDataSet populateCurrentRequestedVisit(string RetrieveLocationUID, string[] RetrieveAET, DicomDataSetCollection incolldataset)
        {
            var CurrentStudyEvidence = new DicomDataSet();
            CurrentStudyEvidence.ValidationOptions = ValidationOptions.None;
            CurrentStudyEvidence.StudyUID = incolldataset[0].StudyUID;
            var CurrentSeriesSequence = new DicomDataSetCollection();
            var inSeriesInstanceUID = this.studyUIDSeriesUIDInstanceUIDDict(incolldataset, QueryLevel.SERIES);
            foreach (var kvp in inSeriesInstanceUID)
            {
                var CurrentSeries = new DicomDataSet();
                CurrentSeriesSequence.Add(CurrentSeries);
                CurrentSeries.ValidationOptions = ValidationOptions.None;
                CurrentSeries.SeriesUID = kvp.Key;
                CurrentSeries.Add(Keyword.RetrieveAETitle, RetrieveAET);
                CurrentSeries.Add(Keyword.RetrieveLocationUID, "UI", RetrieveLocationUID);
                var ReferenceSOPSequence = new DicomDataSetCollection();
                foreach (DicomDataSet item in kvp.Value)
                {
                    var ReferenceSOPSequence1 = new DicomDataSet();
                    ReferenceSOPSequence.Add(ReferenceSOPSequence1);
                    ReferenceSOPSequence1.ValidationOptions = ValidationOptions.None;
                    ReferenceSOPSequence1.Add(Keyword.ReferencedSOPClassUID, item.SOPClass);
                    ReferenceSOPSequence1.Add(Keyword.ReferencedSOPInstanceUID, item.InstanceUID);
                }

                CurrentSeries.Add(Keyword.ReferencedSOPSequence, ReferenceSOPSequence);
            }

            CurrentStudyEvidence.Add(Keyword.ReferencedSeriesSequence, CurrentSeriesSequence);
            return CurrentStudyEvidence;
        }

        /// <summary>
        /// Groups data sets by StudyUID or SeriesUID into new sub-collections that share the same
        /// data set instances. Any other query level returns null. For example, items in series A,
        /// B, A give A → [item1, item3] and B → [item2]. A null UID makes the dictionary lookup
        /// throw ArgumentNullException.
        /// </summary>
        private Dictionary<string, DicomDataSetCollection> studyUIDSeriesUIDInstanceUIDDict(DicomDataSetCollection incoll, QueryLevel querylevel)
        {
            // return collection object
            Dictionary<string, DicomDataSetCollection> ret = default;
            if (!(querylevel == QueryLevel.SERIES | querylevel == QueryLevel.STUDY))
            {
                return null;
            }

            ret = new Dictionary<string, DicomDataSetCollection>();
            foreach (DicomDataSet dataset in incoll)
            {
                switch (querylevel)
                {
                    case QueryLevel.STUDY:
                        {
                            var uid = dataset.StudyUID;
                            if (ret.ContainsKey(uid))
                            {
                                ret[uid].Add(dataset);
                            }
                            else
                            {
                                var moredataset = new DicomDataSetCollection();
                                moredataset.Add(dataset);
                                ret.Add(uid, moredataset);
                            }

                            break;
                        }

                    case QueryLevel.SERIES:
                        {
                            var uid = dataset.SeriesUID;
                            if (ret.ContainsKey(uid))
                            {
                                ret[uid].Add(dataset);
                            }
                            else
                            {
                                var moredataset = new DicomDataSetCollection();
                                moredataset.Add(dataset);
                                ret.Add(uid, moredataset);
                            }

                            break;
                        }
                }
            }

            return ret;
        }

        #endregion


        /// <summary>
        /// Serialises the whole collection to the stream with the JSON serializer.
        /// </summary>
        public void WriteJson(Stream Stream)
        {
            DicomJsonSerializer.WriteDataSetCollection(Stream, this);

        }

        /// <summary>
        /// Passes this collection to the JSON serializer as the target, together with the optional
        /// transfer syntax; FromStream calls it with null.
        /// </summary>
        public void ReadJson(Stream Stream, string TransferSyntax = null)
        {
            DicomJsonSerializer.ReadDataSetCollection(Stream, this, TransferSyntax);

        }
    }

}
