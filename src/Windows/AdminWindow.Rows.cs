using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
	public partial class AdminWindow : Window
	{
		#region Rows

		/// <summary>
		///     One row of the account's launcher purchase history. Refunded purchases say so instead of
		///     their delivery status.
		/// </summary>
		private static object PurchaseHistoryRow(PurchaseHistoryEntry p)
		{
			// A refund date overrides the delivery status, whatever that status is.
			return new
			{
				Id = p.Id,
				When = p.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
				Item = p.ItemName,
				Qty = p.Quantity.ToString("N0"),
				Price = p.PricePaid.ToString("N0"),
				Status = p.RefundedAt.HasValue ? "Refunded" : (p.DeliveryStatus ?? "—")
			};
		}

		/// <summary>
		///     One row of the server shop purchases. The item name falls back to its main key, and an
		///     enchant label follows it when the purchase has a sub key.
		/// </summary>
		private static object ServerShopPurchaseRow(ServerShopPurchase p)
		{
			string name = MarketItemNames.Lookup(p.MainKey) ?? ("#" + p.MainKey.ToString());
			return new
			{
				When = p.PurchasedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
				Item = name + (p.SubKey > 0 ? "  " + EnchantNames.LabelFor(p.MainKey, p.SubKey, null) : ""),
				Qty = p.Quantity.ToString("N0"),
				Each = p.UnitPrice.ToString("N0"),
				Spent = p.Spent.ToString("N0")
			};
		}

		/// <summary>
		///     One row of the in-game cash shop purchases, with the gift recipient when there is one.
		/// </summary>
		private static object InGamePurchaseRow(InGamePurchaseEntry g)
		{
			return new
			{
				When = g.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
				Item = string.IsNullOrWhiteSpace(g.ProductName) ? "#" + g.CashProductNo.ToString() : g.ProductName,
				Qty = g.Quantity.ToString("N0"),
				Price = g.TotalPrice.ToString("N0"),
				Character = string.IsNullOrWhiteSpace(g.CharacterName) ? "—" : g.CharacterName,
				GiftTo = g.IsGift && !string.IsNullOrWhiteSpace(g.ToCharacterName) ? g.ToCharacterName : ""
			};
		}

		/// <summary>
		///     One row of the account's device bans. A ban without an expiry never expires; a shared ban
		///     counts the other accounts it also covers.
		/// </summary>
		private static object DeviceBanRow(AdminAccountDeviceBan b)
		{
			return new
			{
				Kind = b.Kind?.ToUpperInvariant(),
				Value = b.Value,
				Reason = b.Reason ?? "",
				Added = b.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd"),
				Expires = b.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd") ?? "never",
				Shared = b.Shared ? b.OtherAccounts.ToString() + " other" : ""
			};
		}

		/// <summary>
		///     One row of the accounts linked to this one, with what links them.
		/// </summary>
		private static object AltAccountRow(AdminAltAccount a)
		{
			return new
			{
				AccountId = a.AccountId,
				UserId = a.UserId,
				Kind = a.MatchKind?.ToUpperInvariant(),
				Value = a.MatchValue,
				Created = a.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd"),
				LastLogin = a.LastLoginAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "never"
			};
		}

		private static int CategoryOrder(AdminCategory c)
		{
			return c.SortOrder;
		}

		private static string CategoryName(AdminCategory c)
		{
			return c.Name;
		}

		private static int SubcategoryOrder(AdminSubcategory s)
		{
			return s.SortOrder;
		}

		private static string SubcategoryName(AdminSubcategory s)
		{
			return s.Name;
		}

		#endregion

		#region Server command fields

		/// <summary>
		///     What an empty field resolves to: an error unless the field is optional.
		/// </summary>
		private static ValueTuple<string, string> ScMissing(ServerCommandField f, string label)
		{
			// Each value tuple is (value, error). An optional field left empty gives both null: it
			// is sent as nothing, with no error.
			if (!f.Optional)
			{
				return new ValueTuple<string, string>(null, label + ": fill it in.");
			}
			return new ValueTuple<string, string>(null, null);
		}

		/// <summary>
		///     The choice a field starts on: its default, or "0" for an enchant.
		/// </summary>
		private static bool ScChoiceIsDefault(ServerCommandField f, ServerCommandChoice c)
		{
			// With no default on a non-enchant field, only a choice whose value is null matches.
			return c.Value == (f.Default ?? ((f.Kind == "enchant") ? "0" : null));
		}

		private void ScField_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.UpdateScComposer();
		}

		private ValueTuple<string, string> ScWorldValue()
		{
			return new ValueTuple<string, string>(this._scWorldNo.ToString(CultureInfo.InvariantCulture), null);
		}

		private static ValueTuple<string, string> ScFixedValue(long value)
		{
			return new ValueTuple<string, string>(value.ToString(CultureInfo.InvariantCulture), null);
		}

		private static ValueTuple<string, string> ScPickValue(ComboBox cb, string label)
		{
			// An item with no string Tag counts as nothing picked.
			string tag = (cb.SelectedItem as ComboBoxItem)?.Tag as string;
			if (tag == null)
			{
				return new ValueTuple<string, string>(null, label + ": pick one.");
			}
			return new ValueTuple<string, string>(tag, null);
		}

		/// <summary>
		///     A whole number (sign allowed), checked against the field's range.
		/// </summary>
		private static ValueTuple<string, string> ScNumberValue(TextBox tb, ServerCommandField f, string label)
		{
			string text = OneLine(tb.Text);
			if (text.Length == 0)
			{
				return ScMissing(f, label);
			}
			long value;
			// A leading sign is accepted, but spaces and thousands separators are not.
			if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
			{
				return new ValueTuple<string, string>(null, label + ": a whole number.");
			}
			if ((f.Min.HasValue && value < f.Min.Value) || (f.Max.HasValue && value > f.Max.Value))
			{
				// A missing bound shows as the long limit. With Min 1 and no Max this reads "1 to
				// 9223372036854775807."
				return new ValueTuple<string, string>(null, string.Format("{0}: {1} to {2}.", label, f.Min ?? long.MinValue, f.Max ?? long.MaxValue));
			}
			return new ValueTuple<string, string>(value.ToString(CultureInfo.InvariantCulture), null);
		}

		/// <summary>
		///     A duration in seconds: the typed number times the chosen unit (an hour when none is chosen).
		/// </summary>
		private static ValueTuple<string, string> ScDurationValue(TextBox tb, ComboBox unit, ServerCommandField f, string label)
		{
			string text = OneLine(tb.Text);
			if (text.Length == 0)
			{
				return ScMissing(f, label);
			}
			long value;
			// NumberStyles.None takes digits only, so a sign, spaces or separators fail the parse.
			if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value))
			{
				return new ValueTuple<string, string>(null, label + ": a whole number.");
			}
			// A unit with no choice, or a choice that is not a ComboBoxItem, counts as an hour
			// (3600 s). The tag is unboxed straight to int.
			int seconds = (int)((unit.SelectedItem as ComboBoxItem)?.Tag ?? 3600);
			// Checking the count against int.MaxValue / seconds keeps the product within int
			// range. In hours, 2147483647 / 3600 = 596523, so 596523 passes and 596524 is "too
			// long".
			if (value > int.MaxValue / seconds)
			{
				return new ValueTuple<string, string>(null, label + ": too long.");
			}
			return new ValueTuple<string, string>((value * seconds).ToString(CultureInfo.InvariantCulture), null);
		}

		private static ValueTuple<string, string> ScFamilyValue(TextBox tb, string label)
		{
			long value;
			// Unlike the other fields this ignores Optional, so empty text is always an error. The
			// default TryParse also allows a sign and surrounding spaces in the current culture.
			return long.TryParse(OneLine(tb.Text), out value) ? new ValueTuple<string, string>(value.ToString(CultureInfo.InvariantCulture), null) : new ValueTuple<string, string>(null, label + ": a family number.");
		}

		private static Task<List<ServerCommandHit>> ScLookup(string kind, string q)
		{
			return ApiHandler.AdminServerCommandLookupAsync(kind, q);
		}

		/// <summary>
		///     A picker's value: the picked entry, or a typed number (numeric pickers) or one-word name
		///     (name pickers).
		/// </summary>
		private static ValueTuple<string, string> ScPickerValue(Picker picker, bool numeric, bool name, ServerCommandField f, string label)
		{
			// An entry picked from the list wins over whatever is typed.
			if (picker.Value != null)
			{
				return new ValueTuple<string, string>(picker.Value, null);
			}
			string text = OneLine(picker.Text);
			if (text.Length == 0)
			{
				return ScMissing(f, label);
			}
			long value;
			// The typed text is passed on as typed, not reformatted, so "007" goes out as "007".
			if (numeric && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value))
			{
				return new ValueTuple<string, string>(text, null);
			}
			// When the picker is neither numeric nor a name picker, any typed text is an error.
			if (name && !text.Contains(" "))
			{
				return new ValueTuple<string, string>(text, null);
			}
			// The number hint only appears for numeric pickers.
			return new ValueTuple<string, string>(null, label + ": pick one from the list" + (numeric ? ", or type its number." : "."));
		}

		private static ValueTuple<string, string> ScTextValue(TextBox tb, ServerCommandField f, string label)
		{
			string text = OneLine(tb.Text);
			if (text.Length != 0)
			{
				return new ValueTuple<string, string>(text, null);
			}
			return ScMissing(f, label);
		}

		private static ValueTuple<string, string> ScWordValue(TextBox tb, ServerCommandField f, string label)
		{
			string text = OneLine(tb.Text);
			if (text.Length == 0)
			{
				return ScMissing(f, label);
			}
			if (!text.Contains(" "))
			{
				return new ValueTuple<string, string>(text, null);
			}
			return new ValueTuple<string, string>(null, label + ": one word.");
		}

		#endregion

		#region User menu

		private static void AddUserMenuItem(ContextMenu menu, string header, Func<Task> act, bool enabled = true)
		{
			MenuItem item = new MenuItem
			{
				Header = header,
				IsEnabled = enabled
			};
			// The click handler awaits the action, so a menu item can run an async task.
			item.Click += async delegate(object _, RoutedEventArgs e)
			{
				await act();
			};
			menu.Items.Add(item);
		}

		private Task OpenUserRowProfileAsync(AdminUserSummary u, UserRowView row)
		{
			return this.OpenProfileAsync(u.AccountId, row.Title);
		}

		/// <summary>
		///     Opens the mail dialog for the account once the item names are loaded.
		/// </summary>
		private async Task MailUserAsync(AdminUserSummary u, string family)
		{
			await MarketItemNames.EnsureLoadedAsync();
			if (new SendMailDialog(u.UserId, family)
			{
				Owner = this
			}.ShowDialog().GetValueOrDefault())
			{
				this.Toast("Mail sent to " + family + ".", "GreenBright");
			}
		}

		private async Task MessageUserAsync(AdminUserSummary u, string family)
		{
			SimpleEditDialog dialog = new SimpleEditDialog("Message " + family, new ValueTuple<string, string>[]
			{
				new ValueTuple<string, string>("Message", "")
			})
			{
				Owner = this
			};
			// A cancelled dialog or a blank message sends nothing. The text is trimmed before it
			// is sent.
			if (!dialog.ShowDialog().GetValueOrDefault() || string.IsNullOrWhiteSpace(dialog.Values[0]))
			{
				return;
			}
			ApiResult result = await ApiHandler.SendMessageAsync(u.AccountId.ToString(), dialog.Values[0].Trim(), null);
			this.Report(result, "Message");
		}

		private Task CopyUserLogin(AdminUserSummary u)
		{
			// If the clipboard can't be set, the error is swallowed and no toast shows.
			try
			{
				Clipboard.SetText(u.UserId);
				this.Toast("Login copied.", "GreenBright");
			}
			catch
			{
			}
			// A completed task is returned so this fits the Func<Task> menu action.
			return Task.CompletedTask;
		}

		private Task CopyUserAccountId(AdminUserSummary u)
		{
			try
			{
				Clipboard.SetText(u.AccountId.ToString());
				this.Toast("Account ID copied.", "GreenBright");
			}
			catch
			{
			}
			return Task.CompletedTask;
		}

		#endregion
	}
}
