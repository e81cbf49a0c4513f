/*
 * Keeps a static table of data-element definitions, loaded by deserializing a byte buffer into a
 * keyed collection, plus a separate list of private definitions matched by group, low element byte
 * and creator string. The lookups FindVR, FindDescription and FindVM first fold certain repeating
 * groups onto a base group; Find then tries a private match and next the main table, and each
 * caller falls back to defaults when nothing matches. Only FindVR loads the table on demand, so
 * the other members assume InitializeDictionary or a FindVR call has already run. Add and Remove
 * change the shared static tables in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using WelroVo.Enums;

namespace WelroVo
{
    static class CDataDict
    {
        /// <summary>
        /// The short contract names are what the serialized data uses, so renaming them stops
        /// existing data from deserializing.
        /// </summary>
        [DataContract(Name = "di")]
        internal class CDictItem
        {
            public CDictItem(ushort g, ushort e, string r, string m, string t)
            {
                group = g;
                element = e;
                ValueRepresentation = (CVRType)r;
                vm = m;
                title = t;
            }

            [DataMember(Name = "g")] public ushort group;
            [DataMember(Name = "e")] public ushort element;
            [DataMember(Name = "vr1")] public CVRType ValueRepresentation;
            [DataMember] public string vm;
            [DataMember(Name = "t")] public string title;
        }

        /// <summary>
        /// Element holds only the low byte of the tag element, which Find compares against e &amp;
        /// 0xff.
        /// </summary>
        internal class CPrivateDictItem : CDictItem
        {
            public CPrivateDictItem(ushort g, ushort e, string r, string m, string t, string pc) : base(g, e, r, m, t)
            {
                PrivateCreator = pc;
            }
            public string PrivateCreator;
        }

        /// <summary>
        /// Builds a dataset with one value-less entry per main-table item; private definitions are
        /// not included.
        /// </summary>
        public static DicomDataSet MakeDictionary()
        {
            DicomDataSet _ds;
            _ds = new DicomDataSet();
            foreach (CDictItem item in Dictionary)
                _ds.Add(item.group, item.element, null);
            return _ds;
        }

        [CollectionDataContract]
        internal class CDictionary : KeyedCollection<uint, CDictItem>
        {
            protected override uint GetKeyForItem(CDictItem item)
            {
                return DicomMediaUtilities.MakeUInt(item.group, item.element);
            }

            /// <summary>
            /// Returns null when neither the private list nor the main table has a match.
            /// </summary>
            public CDictItem Find(ushort g, ushort e, DicomDataSet ds)
            {
                uint _key;
                CPrivateDictItem _dItem_;

                // For an odd group the creator is read from element e >> 8; e.g. element 0x1023
                // reads the creator at 0x0010, then matches low byte 0x23 and that creator string.
                if ((g % 2) == 1 && ds != null)
                {
                    string _pc = ds[g, e >> 8].String;
                    if (!string.IsNullOrEmpty(_pc))
                    {
                        _dItem_ = PrivateDictionary.Where(d => d.group == g && d.element == (e & 0xff) && d.PrivateCreator == _pc).FirstOrDefault();
                        if (_dItem_ != null)
                            return _dItem_;
                    }
                }
                _key = DicomMediaUtilities.MakeUInt(g, e);
                if (Contains(_key))
                    return this[_key];
                return null;
            }
        }

        /// <summary>
        /// Starts empty and is filled only by AddPrivateElement; InitializeDictionary does not load
        /// it.
        /// </summary>
        static readonly List<CPrivateDictItem> PrivateDictionary = new List<CPrivateDictItem>();
        internal static void InitializeDictionary()
        {
            Stream _s;
            DataContractSerializer _ser;
            try
            {
                _ser = new DataContractSerializer(typeof(CDictionary));
                _s = new MemoryStream(KISource._getDict());
                Dictionary = (CDictionary)_ser.ReadObject(_s);
                // A null or empty result is raised as an error, so a successful load always yields
                // at least one entry.
                if (Dictionary == null || !Dictionary.Any())
                    throw new DicomException((DicomErrorSource)null, 705);
            }
            catch (Exception _ex)
            {
                DicomLogger.LogMessage(null, LogLevel.ERROR, _ex.Message);
                // The bare rethrow keeps the original stack trace after logging.
                throw;
            }
        }

        static CDictionary _dictionary;

        static CDictionary Dictionary
        {
            get { return _dictionary; }
            set { _dictionary = value; }
        }

        public static void RemoveElement(ushort g, ushort e)
        {
            // A null dataset skips the private branch, so only the main table is checked; the key
            // is exact, with no group folding.
            if (Dictionary.Find(g, e, null) != null)
                Dictionary.Remove(DicomMediaUtilities.MakeUInt(g, e));
        }
        public static void RemovePrivateElement(ushort g, byte e, string creator)
        {
            // Removes only the first matching entry if duplicates were added.
            CPrivateDictItem _pd = PrivateDictionary.Where(d => d.group == g && d.element == e && d.PrivateCreator == creator).FirstOrDefault();
            if (_pd != null)
                PrivateDictionary.Remove(_pd);
        }

        public static void AddElement(ushort g, ushort e, string vr, string vm, string desc)
        {
            CDictItem _di;
            _di = new CDictItem(g, e, vr, vm, desc);
            // KeyedCollection.Add throws if an entry with the same group/element key already
            // exists.
            Dictionary.Add(_di);
        }

        public static void AddPrivateElement(ushort g, byte e, string vr, string vm, string desc, string creator)
        {
            CPrivateDictItem _cpi;
            _cpi = new CPrivateDictItem(g, e, vr, vm, desc, creator);
            // Duplicates are allowed here; Find returns the earliest added match.
            PrivateDictionary.Add(_cpi);
        }

        /// <summary>
        /// Maps even groups 0x5000–0x501E and 0x6000–0x601E to their base: 0x6002 gives 0x6000,
        /// while 0x6003 (odd) and 0x6020 (low byte above 0x1E) are returned unchanged.
        /// </summary>
        internal static ushort ModifiedGroup(ushort g)
        {
            byte _high = (byte)(g >> 8);

            if ((_high == 0x50 || _high == 0x60)
                && (g & 0x1) == 0
                && (g & 0xff) <= 0x1e)
                return (ushort)(g & 0xff00);
            return g;
        }

        public static CVRType FindVR(Keyword keyword, DicomDataSet ds)
        {
            // The upper 16 bits give the group and the lower 16 the element; 0x00100010 gives
            // group 0x0010, element 0x0010.
            ushort _g1 = (ushort)((uint)keyword >> 16);
            ushort _e1 = (ushort)keyword;
            return FindVR(_g1, _e1, ds);
        }

        public static CVRType FindVR(ushort g, ushort e, DicomDataSet ds)
        {
            if (Dictionary == null)
                InitializeDictionary();
            CDictItem _di = Dictionary.Find(ModifiedGroup(g), e, ds);
            if (_di != null)
                return _di.ValueRepresentation;
            // Fallbacks: creator slots (odd group, element 0x10–0xFF) get LO, element 0x0000 gets
            // UL, anything else UN.
            if (isPrivateCreator(g, e))
                return (CVRType)"LO";
            if (e == 0)
                return (CVRType)"UL";
            return (CVRType)"UN";
        }

        public static string FindDescription(ushort g, ushort e, DicomDataSet ds)
        {
            CDictItem _di = Dictionary.Find(ModifiedGroup(g), e, ds);
            if (_di != null)
                return _di.title;
            // This range also covers elements 0x00–0x0F, wider than the range isPrivateCreator
            // accepts.
            if ((g & 0x1) == 0x1 && e <= 0xff)
                return "Private Creator";
            return "Unknown Element";
        }

        public static string FindVM(Keyword keyword, DicomDataSet ds)
        {
            ushort _g1 = (ushort)((uint)keyword >> 16);
            ushort _e1 = (ushort)keyword;
            return FindVM(_g1, _e1, ds);
        }

        public static string FindVM(ushort g, ushort e, DicomDataSet ds)
        {
            CDictItem _di = Dictionary.Find(ModifiedGroup(g), e, ds);
            if (_di != null)
                return _di.vm;
            if (isPrivateCreator(g, e))
                return "1";
            return "1-n";
        }

        public static CDictItem FindGE(string title, DicomDataSet ds)
        {
            // Linear scan of the main table only, returning the first exact, case-sensitive title
            // match or null.
            return Dictionary.FirstOrDefault(x => x.title.Equals(title));
        }

        static bool isPrivateCreator(int group, int element)
        {
            if ((group & 0x01) == 0x01)
                if (element >= 0x10 && element <= 0xff)
                    return true;
            return false;
        }
    }
}
