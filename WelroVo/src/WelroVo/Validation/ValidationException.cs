/*
 * A validation exception that records which attribute failed and where it sits among nested
 * sequence items. Every constructor passes its code and message arguments to DicomException and
 * then calls finish. finish stores the attribute and builds Path from cloned copies of the
 * caller's stack items, outermost first, followed by a location for the attribute itself at the
 * given index. DataSet, Group and Element are read from Attribute on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using WelroVo.Internal;

namespace WelroVo.Validation
{
    public class ValidationException : DicomException
    {
        private DicomAttribute value;

        List<ItemLocation> _Path;

        /// <summary>
        /// The constructors differ only in how many format arguments reach the base; the attribute,
        /// path stack and index are handled the same way in each.
        /// </summary>
        internal ValidationException(int code, DicomAttribute attribute, Stack<ItemLocation> path, int index)
            : base(code)
        {
            finish(attribute, path, index);
        }

        internal ValidationException(
            int code,
            string arg1,
            DicomAttribute attribute,
            Stack<ItemLocation> path,
            int index
        )
            : base(code, arg1)
        {
            finish(attribute, path, index);
        }

        /// <summary>
        /// The two int arguments are widened to long for the base constructor here, while the
        /// four-int overload below passes its ints as they are.
        /// </summary>
        internal ValidationException(
            int code,
            int arg1,
            int arg2,
            string arg3,
            DicomAttribute attribute,
            Stack<ItemLocation> path,
            int index
        )
            : base(code, (long)arg1, (long)arg2, arg3)
        {
            finish(attribute, path, index);
        }

        internal ValidationException(
            int code,
            int arg1,
            int arg2,
            int arg3,
            string arg4,
            DicomAttribute attribute,
            Stack<ItemLocation> path,
            int index
        )
            : base(code, arg1, arg2, arg3, arg4)
        {
            finish(attribute, path, index);
        }

        internal ValidationException(int code, string arg1, string arg2, DicomAttribute attribute, Stack<ItemLocation> path, int index)
            : base(code, arg1, arg2)
        {
            finish(attribute, path, index);
        }

        internal ValidationException(
            int code,
            string arg1,
            string arg2,
            string arg3,
            DicomAttribute attribute,
            Stack<ItemLocation> path,
            int index
        )
            : base(code, arg1, arg2, arg3)
        {
            finish(attribute, path, index);
        }

        public DicomAttribute Attribute
        {
            get
            {
                return value;
            }
            internal set
            {
                this.value = value;
            }
        }

        public List<ItemLocation> Path
        {
            get
            {
                return this._Path;
            }
            internal set
            {
                this._Path = value;
            }
        }

        /// <summary>
        /// This getter and the two below go through Attribute on every access, so they reflect its
        /// current parent and numbers, and they throw NullReferenceException if Attribute is null.
        /// </summary>
        public DicomDataSet DataSet
        {
            get
            {
                return Attribute.ParentDataSet;
            }
        }

        public int Group
        {
            get
            {
                return Attribute.Group;
            }
        }

        public int Element
        {
            get
            {
                return Attribute.Element;
            }
        }

        /// <summary>
        /// addPath must run first because it replaces Path with a new list; the final Add then puts
        /// the attribute's own location last. For example, a stack that pushed A and then B gives
        /// the Path A, B, attribute.
        /// </summary>
        private void finish(DicomAttribute attribute, Stack<ItemLocation> path, int index)
        {
            this.Attribute = attribute;

            addPath(path);
            Path.Add(new ItemLocation(attribute, index));
        }

        /// <summary>
        /// A stack enumerates from its most recently pushed item, so each item is put in front,
        /// giving the outermost item first. A fresh list is made each time, so the caller's stack
        /// is left unchanged.
        /// </summary>
        private void addPath(Stack<ItemLocation> path)
        {
            this.Path = new List<ItemLocation>();
            foreach (ItemLocation Item in path)
            {
                // Each item is added through Item.Clone() rather than as the stack element itself.
                Path.Insert(0, Item.Clone());
            }
        }
    }
}
