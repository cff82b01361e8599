/*
 * Nested helpers for the form: one passes a finished sequence's success flag to its owner, one
 * clears a combo box's text selection, one pairs a response parameter with a value.
 */
using System.Runtime.CompilerServices;

namespace RallaRix {
	public partial class RallaRix : System.Windows.Forms.Form {

		private sealed partial class ExchangeAction {
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Invoke() {
				this.owner.OnSequenceFinished(this.Succeeded);
			}
		}

		private sealed class InvokeContext {
			/// <summary>
			/// Kept as object but cast to ComboBox in ClearSelection, so anything else throws
			/// InvalidCastException there.
			/// </summary>
			public object comboBox;

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void ClearSelection() {
				((global::System.Windows.Forms.ComboBox)this.comboBox).Select(0, 0);
			}
		}

		private struct CacheEntry {
			public global::ECUConfiguratorLib.CoResponseParameter Parameter;
			public object Value;
		}
	}
}
