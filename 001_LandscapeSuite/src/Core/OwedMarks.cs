using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A document's marks that cannot be drawn at the moment and must be
    /// drawn when the document is next active.
    ///
    /// <para>Marks are held against the document, by reference: several
    /// drawings can be open and owe marks at once, and a change in one
    /// must not draw in another.</para>
    /// </summary>
    public sealed class OwedMarks<TDoc, TMark> where TDoc : class
    {
        /// <summary>How many marks are owed at all, across every document.</summary>
        public int Count => _all.Count;

        /// <summary>
        /// Set a mark aside against its document. Keeps the order in which
        /// marks are added.
        /// </summary>
        public void Add(TDoc doc, TMark mark)
        {
            // Duplicates are kept: the same mark added twice is taken twice.
            _all.Add(new KeyValuePair<TDoc, TMark>(doc, mark));
        }

        /// <summary>Are there marks for this document?</summary>
        public bool AnyFor(TDoc doc)
        {
            if (doc == null) return false;
            // Compares by reference, so two documents that compare equal by value still keep their
            // own marks.
            foreach (var kv in _all) if (ReferenceEquals(kv.Key, doc)) return true;
            return false;
        }

        /// <summary>
        /// TAKE this document's marks out of the hold, in the order they
        /// were set aside.
        /// </summary>
        public List<TMark> TakeFor(TDoc doc)
        {
            var inOrder = new List<TMark>();
            if (doc == null) return inOrder;
            // Walks from the end so RemoveAt never shifts an entry still to be visited; Insert(0)
            // then restores the order the marks were added in.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(_all[i].Key, doc))
                {
                    inOrder.Insert(0, _all[i].Value);
                    _all.RemoveAt(i);
                }
            }
            return inOrder;
        }

        /// <summary>
        /// Every document the hold owes marks to, oldest first, each once.
        /// </summary>
        public List<TDoc> Docs()
        {
            var docs = new List<TDoc>();
            foreach (var kv in _all)
            {
                // A null document is never listed, though Add accepts one and its marks stay in
                // the count.
                if (kv.Key != null
                    && !docs.Exists(d => ReferenceEquals(d, kv.Key)))
                {
                    docs.Add(kv.Key);
                }
            }
            return docs;
        }

        /// <summary>
        /// Drop every mark held against this document without drawing it.
        /// </summary>
        public void Forget(TDoc doc)
        {
            // With a null document this drops only marks added against null.
            _all.RemoveAll(kv => ReferenceEquals(kv.Key, doc));
        }

        private readonly List<KeyValuePair<TDoc, TMark>> _all
            = new List<KeyValuePair<TDoc, TMark>>();
    }
}
