namespace WelroVo
{
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Collection of presentation contexts that map abstract syntax to transfer syntax
/// </summary>
public class DicomContextCollection : KeyedCollection<byte, DicomContext>
{
	/// <summary>
	/// Values for next ContextID for the collection
	/// </summary>
	internal ushort NextContextId;

	/// <summary>
	/// User information shared by the presentation contexts
	/// </summary>
	internal AssociationBase.UserInformation Syntaxes;

	/// <summary>
	/// Create collection
	/// </summary>
	internal DicomContextCollection() { NextContextId = 1; Syntaxes = new AssociationBase.UserInformation(); }

	/// <summary>
	/// Returns or sets the object tag that can be used for any purpose.
	/// </summary>
	public object Tag {
		[System.Diagnostics.DebuggerHidden]
		get { return this.tag; }
		[System.Diagnostics.DebuggerHidden]
		set { this.tag = value;  }
	}

	/// <summary>
	/// Object tag
	/// </summary>
	private object tag;

	/// <summary>
	/// Check if there are any presentation contexts
	/// </summary>
	public bool AnyPresent { get { return Count > 0; } }

	/// <summary>
	/// Add a presentation context for each registered abstract syntax with the specified transfer syntax.
	/// </summary>
	public void AddDefaults(string TransferSyntax) {
		// separateContexts is true here, so starred encodings get contexts of their own for every
		// object type.
		foreach (string abstractSyntax in AssociationBase.GetAbstractSyntaxes()) {
			DicomUid uid = DicomUid.FromString(abstractSyntax);
			this.AddWithSyntaxes(uid, DicomUid.FromString(TransferSyntax), true);
		}
	}

#region KeyedCollection overrides
	/// <summary>
	/// Get the key for a DicomContext
	/// </summary>
	protected override byte GetKeyForItem(DicomContext Item) { return Item.ContextIdentifier; }
	/// <summary>
	/// Reset the collection
	/// </summary>
	protected override void ClearItems() { this.NextContextId = 1; base.ClearItems(); }
#endregion
	/// <summary>
	/// Clone this collection
	/// </summary>
	internal DicomContextCollection Copy() {
		DicomContextCollection copy=new DicomContextCollection() {
			Syntaxes = this.Syntaxes.Clone()
		};
		copy.NextContextId = this.NextContextId;
		// Each cloned context is bound to the copy's own Syntaxes, so user information is not
		// shared between the two collections.
		foreach(DicomContext context in this) copy.Add(context.CloneWithUserInfo(copy.Syntaxes));
		return copy;
	}


	/// <summary>
	/// Add a presentation context by specifying the abstract and transfer syntax
	/// by UID
	/// </summary>
	internal DicomContext AddWithSyntaxes(DicomUid abstractSyntax, DicomUid transferSyntax, bool separateContexts) {
		DicomContext context = new DicomContext(32, BufferMode.Low, this.Syntaxes);
		List<DicomContext> pending = new List<DicomContext>();
		bool anyShared = false;
		foreach (string offered in AssociationBase.GetOfferedTransferSyntaxes(abstractSyntax, transferSyntax)) {
			string syntax = offered;
			// A leading "*" marks an encoding that may go in a context of its own; that only
			// happens when separateContexts is set, otherwise the mark is stripped and it joins
			// the shared context.
			if (syntax.StartsWith("*", StringComparison.Ordinal) && separateContexts) {
				byte id;
				// Ids come from NextContextId, which starts at 1 and steps by 2, so every context
				// gets a distinct odd id (1, 3, 5 ...) and the byte key stays unique.
				id = (byte)this.NextContextId;
				this.NextContextId += 2;
				var separate = new DicomContext(32, BufferMode.Low, this.Syntaxes) {
					ContextIdentifier = id
				};
				separate.AbstractSyntaxItem.Value = abstractSyntax;
				var separateItem = new AssociationBase.TransferSyntaxItem () {
					Value = DicomUid.FromString(syntax.Substring(1))
				};
				separate.OfferedSyntaxItems.Add(separateItem);
				pending.Add(separate);
			} else {
				string plain = syntax;
				if (plain.StartsWith("*", StringComparison.Ordinal)) {
					plain = plain.Substring(1);
				}
				var item = new AssociationBase.TransferSyntaxItem () {
					Value = DicomUid.FromString(plain)
				};
				context.OfferedSyntaxItems.Add(item);
				anyShared = true;
			}
		}
		// The shared context is added and given an id only when at least one encoding landed in
		// it, so no context is offered with an empty syntax list.
		if (anyShared) {
			byte id;
			id = (byte)this.NextContextId;
			this.NextContextId += 2;
			context.ContextIdentifier = id;
			context.AbstractSyntaxItem.Value = abstractSyntax;
		}
		// NextContextId has already moved past the last id given out, so for example after id 255
		// it is 257 and nothing is thrown; the next id would be 257, which does not fit in a byte,
		// so the check is > 257.
		if (this.NextContextId > 257) throw new DicomException((DicomErrorSource)null, (DicomError)89);
		foreach (DicomContext separate in pending) this.Add(separate);
		if (anyShared) this.Add(context);
		// When every encoding went to a separate context, the returned context was never added and
		// has no id.
		return context;
	}

	/// <summary>
	/// Add a presentation context by specifying the abstract syntax
	/// by UID alone
	/// </summary>
	public DicomContext Add(string AbstractSyntax) {
		// An empty transfer syntax string is passed for the default set.
		return this.AddWithSyntaxes(DicomUid.FromString(AbstractSyntax), DicomUid.FromString(""), false);
	}

	/// <summary>
	/// Add a presentation context by specifying the abstract syntax
	/// by UID and a single transfer syntax by UID
	/// </summary>
	public DicomContext Add(string AbstractSyntax, string TransferSyntax) {
		return this.AddWithSyntaxes(DicomUid.FromString(AbstractSyntax), DicomUid.FromString(TransferSyntax), false);
	}

	/// <summary>
	/// Add a presentation context by specifying the Abstract Syntax by UID and the Transfer Syntaxes in preferred order.
	/// </summary>
	public DicomContext Add(string AbstractSyntax, IEnumerable<string> TransferSyntaxes) {
		StringBuilder sb = new StringBuilder();
		foreach (string TransferSyntax in TransferSyntaxes) {
			// Encodings are joined with spaces in the order given, so the preferred order is kept
			// in the single string passed on.
			sb.Append(TransferSyntax + " ");
		}
		return this.Add(AbstractSyntax, sb.ToString());
	}

	/// <summary>
	/// Check to see if the collection contains a presentation context for the abstract syntax
	/// </summary>
	public bool CanUse(string SOPClass) {
		foreach (DicomContext context in this) if (context.AbstractSyntaxItem.Matches(DicomUid.FromString(SOPClass))) return true;
		return false;
	}

	/// <summary>
	/// Quick check to see if the collection already contains
	/// a given context
	/// </summary>
	public bool Exists(byte ContextID) { return Contains(ContextID); }
}
}
