/*
 * Fills the device combo box with a fixed, two-level list of ECU choices. Each family gets a
 * header entry marked as a group, followed by entries that name that header as their parent. Every
 * visible text comes from StringTable.Resolve by numeric id. One local variable holds the current
 * header while its children are built and is then reassigned for the next family, so the order of
 * the statements is the order the user sees.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace RallaRix
{
	public partial class RallaRix : Form
	{
		/// <summary>
		/// Rebuilds the whole list on each call. The constructor calls it before SelectSavedDevice,
		/// which needs the entries to exist. NoInlining keeps the JIT from folding this method into
		/// its callers.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void PopulateEcuList()
		{
			// Holds the control's own Items collection, so every Add below changes the combo box
			// directly and entries keep the order they are added in.
			ComboBox.ObjectCollection items = this.deviceComboBox.Items;
			// Clearing first means a second call replaces the list instead of appending another
			// copy of every family.
			items.Clear();
			// Holds the header of the family being built. Each child captures the reference that
			// is current when it is constructed, so a header must be assigned before its children
			// are created.
			ComboBoxItem comboBoxItem = null;

			// Every header follows one pattern: 65535 as the third argument, false as the fourth,
			// string 17188 as the fifth and null as the parent. Only the text and the group ECU
			// type change between families.
			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(17158), ECUHelper.ECUType.GROUP_M_opE_17_9_7_op1, 65535, false, StringTable.StringTable.Resolve(17188), null);
			// Group marking is a separate step after construction. A header built without this
			// line would look like an ordinary entry to any code that checks GroupItem.
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			// Children pass the current header as their last argument. The first four entries here
			// share fifth-argument string 17264 and third argument 0, while the last entry of this
			// family uses 4.
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(17236), ECUHelper.ECUType.ME17_9_7_VAZ, 0, false, StringTable.StringTable.Resolve(17264), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(17346), ECUHelper.ECUType.ME17_9_7_UAZ_M_E3, 0, false, StringTable.StringTable.Resolve(17264), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(17378), ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3, 0, false, StringTable.StringTable.Resolve(17264), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(17412), ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4, 0, false, StringTable.StringTable.Resolve(17264), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(17450), ECUHelper.ECUType.ME17_9_7_Repair, 0, false, StringTable.StringTable.Resolve(17508), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(17596), ECUHelper.ECUType.ME17_9_71, 4, false, StringTable.StringTable.Resolve(17618), comboBoxItem));

			// Reassigning the header variable starts the second family. Entries already added keep
			// pointing at the first header, because each received that reference when it was
			// constructed.
			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(17676), ECUHelper.ECUType.GROUP_M_opE_7_9_7_opP, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			// The third argument varies inside a family, here 10 for this entry and 1 for the
			// next, so it is set per entry rather than per family.
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(17704), ECUHelper.ECUType.M7_9_7, 10, false, StringTable.StringTable.Resolve(17720), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(17786), ECUHelper.ECUType.M7_9_7_P, 1, false, StringTable.StringTable.Resolve(17804), comboBoxItem));
			// This entry and the one two lines down both use ECU type MopE7_9_7_Repair. They
			// differ only in the third argument (10 here, 11 there) and in their texts, so the ECU
			// type alone does not pick out one entry.
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(17872), ECUHelper.ECUType.MopE7_9_7_Repair, 10, false, StringTable.StringTable.Resolve(17928), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(18008), ECUHelper.ECUType.ME7_9_7, 11, false, StringTable.StringTable.Resolve(18026), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(18094), ECUHelper.ECUType.MopE7_9_7_Repair, 11, false, StringTable.StringTable.Resolve(18146), comboBoxItem));

			// In several families the header's text id is reused by its first child, 18220 here.
			// Header and entry then show the same text and are told apart by GroupItem and the ECU
			// type.
			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(18220), ECUHelper.ECUType.GROUP_MSE, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(18220), ECUHelper.ECUType.MSE3_0, 12, false, StringTable.StringTable.Resolve(18236), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(18290), ECUHelper.ECUType.MSE3_0_Repair, 12, false, StringTable.StringTable.Resolve(18340), comboBoxItem));

			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(18408), ECUHelper.ECUType.GROUP_ME28, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(18408), ECUHelper.ECUType.ME28, 18, false, StringTable.StringTable.Resolve(18420), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(18466), ECUHelper.ECUType.ME28_Repair, 18, false, StringTable.StringTable.Resolve(18512), comboBoxItem));

			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(18572), ECUHelper.ECUType.GROUP_ME744, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			// This family holds a single child, built the same way as the larger families.
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(18586), ECUHelper.ECUType.ME744_Repair, 16, false, StringTable.StringTable.Resolve(18634), comboBoxItem));

			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(18696), ECUHelper.ECUType.GROUP_EMS31xx, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			// EMS3120 and EMS3125 share third argument 9, while EMS3132 below uses 2.
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(18714), ECUHelper.ECUType.EMS3120, 9, false, StringTable.StringTable.Resolve(18732), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(18792), ECUHelper.ECUType.EMS3125, 9, false, StringTable.StringTable.Resolve(18810), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(18870), ECUHelper.ECUType.EMS3132, 2, false, StringTable.StringTable.Resolve(18888), comboBoxItem));

			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(18948), ECUHelper.ECUType.GROUP_M_opG_7_9_8, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(18948), ECUHelper.ECUType.M7_9_8, 3, false, StringTable.StringTable.Resolve(18970), comboBoxItem));
			// This entry and the next both carry M7_9_8_Repair with third argument 3. Only their
			// text ids, 19030/19080 and 19140/19192, tell them apart.
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(19030), ECUHelper.ECUType.M7_9_8_Repair, 3, false, StringTable.StringTable.Resolve(19080), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(19140), ECUHelper.ECUType.M7_9_8_Repair, 3, false, StringTable.StringTable.Resolve(19192), comboBoxItem));

			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(19254), ECUHelper.ECUType.GROUP_M74_op5_opCAN, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(19298), ECUHelper.ECUType.M74_orCAN, 5, false, StringTable.StringTable.Resolve(19318), comboBoxItem));
			// This entry and the M74_5_CAN entry after it reuse fifth-argument string 19388, so
			// their second texts match.
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(19374), ECUHelper.ECUType.M74_5, 5, false, StringTable.StringTable.Resolve(19388), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(19452), ECUHelper.ECUType.M74_5_CAN, 5, false, StringTable.StringTable.Resolve(19388), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(19474), ECUHelper.ECUType.M74_5_Repair, 5, false, StringTable.StringTable.Resolve(19522), comboBoxItem));

			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(19600), ECUHelper.ECUType.GROUP_M75_opCAN, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(16068), ECUHelper.ECUType.M75, 6, false, StringTable.StringTable.Resolve(19620), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(19670), ECUHelper.ECUType.M75_CAN, 6, false, StringTable.StringTable.Resolve(19688), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(19744), ECUHelper.ECUType.M75_Repair, 6, false, StringTable.StringTable.Resolve(19788), comboBoxItem));

			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(19846), ECUHelper.ECUType.GROUP_Mikas12, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			// Third argument 6 also appears in the M75 family above and the M86 family below, so
			// that value is not unique to one family.
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(19846), ECUHelper.ECUType.Mikas12, 6, false, StringTable.StringTable.Resolve(19866), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(19918), ECUHelper.ECUType.Mikas12_Repair, 6, false, StringTable.StringTable.Resolve(19972), comboBoxItem));

			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(16096), ECUHelper.ECUType.GROUP_M86, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(20038), ECUHelper.ECUType.M86_OBD_NoProtect, 6, false, StringTable.StringTable.Resolve(20078), comboBoxItem));
			// This entry and M86_Protect on the next line share fifth-argument string 20162.
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(20130), ECUHelper.ECUType.M86_NoProtect, 6, false, StringTable.StringTable.Resolve(20162), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(20206), ECUHelper.ECUType.M86_Protect, 6, false, StringTable.StringTable.Resolve(20162), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(20238), ECUHelper.ECUType.M86_Protect_Repair, 6, false, StringTable.StringTable.Resolve(20282), comboBoxItem));

			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(20340), ECUHelper.ECUType.GROUP_Delphi, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			// Among its seven children the Delphi family mixes third arguments 7, 8 and 13, and
			// two of them carry the same type, Delphi_MT05_opdot2.
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(20356), ECUHelper.ECUType.Delphi_MR140, 7, false, StringTable.StringTable.Resolve(20370), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(20418), ECUHelper.ECUType.Delphi_HV240, 7, false, StringTable.StringTable.Resolve(20432), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(20480), ECUHelper.ECUType.Delphi_MR140_Repair, 7, false, StringTable.StringTable.Resolve(20528), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(20590), ECUHelper.ECUType.Delphi_HV240_Repair, 7, false, StringTable.StringTable.Resolve(20638), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(20700), ECUHelper.ECUType.Delphi_MT05_opdot2, 8, false, StringTable.StringTable.Resolve(20720), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(20780), ECUHelper.ECUType.Delphi_MT05_opdot2, 8, false, StringTable.StringTable.Resolve(20834), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(20908), ECUHelper.ECUType.MT80_Repair, 13, false, StringTable.StringTable.Resolve(20954), comboBoxItem));

			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(21014), ECUHelper.ECUType.GROUP_Siemens, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(21032), ECUHelper.ECUType.Simos7_1_Repair, 14, false, StringTable.StringTable.Resolve(21088), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(21160), ECUHelper.ECUType.SiriusD3xorD4x, 15, false, StringTable.StringTable.Resolve(21218), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(21292), ECUHelper.ECUType.SiriusD3xorD4x_Repair, 15, false, StringTable.StringTable.Resolve(21366), comboBoxItem));

			// This family is added last, so it ends the list, and a family appended after it would
			// appear below it.
			comboBoxItem = new ComboBoxItem(StringTable.StringTable.Resolve(21454), ECUHelper.ECUType.GROUP_AMT_VAZ, 65535, false, StringTable.StringTable.Resolve(17188), null);
			comboBoxItem.GroupItem = true;
			items.Add(comboBoxItem);
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(21454), ECUHelper.ECUType.AMT_VAZ, 17, false, StringTable.StringTable.Resolve(21472), comboBoxItem));
			items.Add(new ComboBoxItem(StringTable.StringTable.Resolve(21524), ECUHelper.ECUType.AMT_VAZ_Repair, 17, false, StringTable.StringTable.Resolve(21576), comboBoxItem));
		}
	}
}
