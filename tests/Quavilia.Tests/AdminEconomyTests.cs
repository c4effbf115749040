/*
 * Drives the admin economy calls and the market admin window of ApiHandler, alternating staff and
 * player sessions so each test checks both sides of an action. Players come from StandIn and are
 * linked with Game.LinkAsync, which returns the userNo that market wallet calls take. Item keys
 * come from StandIn.NewItemKey, so each test owns its own market rows. Several market calls return
 * null when they refuse and a result object otherwise, hence the NotNull and Null asserts. Tests
 * that turn off a server-wide trading switch turn it back on in a finally block so later tests
 * still find trading open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;
using static Quavilia.Libs.Newton;

namespace Quavilia.Tests
{
    /// <summary>The admin panel's economy group and the market admin window, through ApiHandler.</summary>
    public class AdminEconomyTests
    {
        /// <summary>A new player the game linked, and an item registered on the market for this test alone; staff are signed in when this returns.</summary>
        private static async Task<(string userId, long userNo, int key)> PlayerAndItemAsync()
        {
            // The player is registered and linked before staff sign in, because registering leaves
            // the player's session signed in.
            string userId = await StandIn.RegisterAsync();
            long userNo = await Game.LinkAsync(userId);
            int key = StandIn.NewItemKey();
            await StandIn.SignInAdminAsync();
            // Registering a market item needs a staff session; a repeat create for the same key
            // and level returns null, which is why NotNull marks success here.
            Assert.NotNull(await ApiHandler.MarketCreateItemAsync(2, 3, key, 0, 1000));
            return (userId, userNo, key);
        }

        [Fact]
        public async Task GrantAndSetCashAndADonation()
        {
            string userId = await StandIn.RegisterAsync();
            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);

            // Cash moves as signed deltas: 500 gives 500, and -300 (200 - 500) sets the balance to
            // 200.
            Assert.True((await ApiHandler.AdminGrantCashAsync(id, 500, "event prize")).Success);
            Assert.True((await ApiHandler.AdminGrantCashAsync(id, 200 - 500, "Admin set balance")).Success);
            // A -1000 delta against a balance of 200 is refused and leaves no ledger row.
            Assert.False((await ApiHandler.AdminGrantCashAsync(id, -1000, "too much")).Success);
            // Granting 1000 with 999 recorded as donated gives 1200 cash, TotalCashDonated 999,
            // and TotalCashEver 1500 (500 + 1000), so negative deltas do not reduce the lifetime
            // total.
            Assert.True((await ApiHandler.AdminGrantCashAsync(id, 1000, "PayPal", 999)).Success);
            var d = await ApiHandler.AdminGetUserAsync(id);
            Assert.Equal((1200L, 999L, 1500L), (d.CashBalance, d.TotalCashDonated, d.TotalCashEver));
            // The ledger is newest first: 1000, -300, 500, with no row for the refused grant.
            Assert.Equal(new[] { 1000L, -300L, 500L }, (await ApiHandler.AdminGetUserLedgerAsync(id)).Select(l => l.DeltaSigned));
        }

        [Fact]
        public async Task CashShopCatalogEditedReorderedAndDeleted()
        {
            await StandIn.SignInAdminAsync();
            // Category names carry a fresh item key, so they are unique on the shared server.
            string a = "Cat-" + StandIn.NewItemKey(), b = "Cat-" + StandIn.NewItemKey();
            Assert.True((await ApiHandler.AdminUpsertCategoryAsync(null, a, 0, true)).Success);
            Assert.True((await ApiHandler.AdminUpsertCategoryAsync(null, b, 1, true)).Success);
            var cats = await ApiHandler.AdminListCategoriesAsync();
            var catA = cats.Single(c => c.Name == a);
            var catB = cats.Single(c => c.Name == b);
            Assert.True((await ApiHandler.AdminUpsertSubcategoryAsync(null, catA.Id, "Mounts", 0, true)).Success);
            // Single works here because the new category holds only the one subcategory just
            // added.
            var sub = (await ApiHandler.AdminListSubcategoriesAsync(catA.Id)).Single();
            var item = new AdminShopItem { CategoryId = catA.Id, SubCategoryId = sub.Id, GameItemId = 9001, QuantityPerPurchase = 1, Name = "Horse", Price = 300, IsVisible = true };
            Assert.True((await ApiHandler.AdminUpsertShopItemAsync(item)).Success);
            // The item is read back to get the server-assigned Id, so the next upsert edits it
            // instead of adding a second Horse.
            item = (await ApiHandler.AdminListShopItemsAsync()).Single(i => i.Name == "Horse" && i.CategoryId == catA.Id);
            item.Price = 250;
            Assert.True((await ApiHandler.AdminUpsertShopItemAsync(item)).Success);
            Assert.Equal(250, (await ApiHandler.AdminListShopItemsAsync()).Single(i => i.Id == item.Id).Price);
            // Upserting with the existing id both renames the category and hides it.
            Assert.True((await ApiHandler.AdminUpsertCategoryAsync(catA.Id, a + " renamed", 0, false)).Success);
            Assert.False((await ApiHandler.AdminListCategoriesAsync()).Single(c => c.Id == catA.Id).IsVisible);

            // The reorder call takes the full id list; B is moved directly in front of A, e.g.
            // [.., A, B] becomes [.., B, A], and the list read back by SortOrder must match
            // exactly.
            var order = (await ApiHandler.AdminListCategoriesAsync()).OrderBy(c => c.SortOrder).Select(c => c.Id).ToList();
            order.Remove(catB.Id);
            order.Insert(order.IndexOf(catA.Id), catB.Id);
            Assert.True((await ApiHandler.AdminReorderCategoriesAsync(order)).Success);
            Assert.Equal(order, (await ApiHandler.AdminListCategoriesAsync()).OrderBy(c => c.SortOrder).Select(c => c.Id));
            // Moving the subcategory under B also moves its item, which is why the item's
            // CategoryId is checked as B.
            Assert.True((await ApiHandler.AdminReorderSubcategoriesAsync(new[] { (sub.Id, catB.Id) })).Success);
            Assert.Equal(catB.Id, (await ApiHandler.AdminListSubcategoriesAsync(catB.Id)).Single().CategoryId);
            Assert.Equal(catB.Id, (await ApiHandler.AdminListShopItemsAsync()).Single(i => i.Id == item.Id).CategoryId);

            // Deletes are refused while children remain, so they run in order: item, then
            // subcategory, then categories.
            Assert.False((await ApiHandler.AdminDeleteCategoryAsync(catB.Id)).Success);
            Assert.False((await ApiHandler.AdminDeleteSubcategoryAsync(sub.Id)).Success);
            Assert.True((await ApiHandler.AdminDeleteShopItemAsync(item.Id)).Success);
            Assert.True((await ApiHandler.AdminDeleteSubcategoryAsync(sub.Id)).Success);
            Assert.True((await ApiHandler.AdminDeleteCategoryAsync(catB.Id)).Success);
            Assert.True((await ApiHandler.AdminDeleteCategoryAsync(catA.Id)).Success);
            Assert.DoesNotContain(await ApiHandler.AdminListCategoriesAsync(), c => c.Id == catA.Id || c.Id == catB.Id);
        }

        [Fact]
        public async Task APlayersPurchasesListedAndOneRefundedOnce()
        {
            // One web purchase costs 100 out of 300 cash; the game-side purchase posted next
            // appears only in the in-game purchase list.
            var item = await StandIn.PutOnSaleAsync(100);
            string userId = await StandIn.NewUserWithCashAsync(300);
            long userNo = await Game.LinkAsync(userId);
            Assert.True((await ApiHandler.PurchaseShopItemAsync(item.Id)).Success);
            await StandIn.PostAsync("/_standin/game/purchase", new { UserNo = userNo, CharacterName = "Aria", CashProductNo = 7, ProductName = "Pearl box", Quantity = 1, OnePrice = 50 });

            await StandIn.SignInAdminAsync();
            var id = await Accounts.IdAsync(userId);
            Assert.Equal("Pearl box", Assert.Single(await ApiHandler.AdminGetUserInGamePurchasesAsync(id)).ProductName);
            var bought = Assert.Single(await ApiHandler.AdminGetUserPurchasesAsync(id));
            Assert.True((await ApiHandler.AdminRefundPurchaseAsync(bought.Id)).Success);
            // A second refund of the same purchase is refused, and the purchase keeps a RefundedAt
            // time.
            Assert.False((await ApiHandler.AdminRefundPurchaseAsync(bought.Id)).Success);
            Assert.NotNull(Assert.Single(await ApiHandler.AdminGetUserPurchasesAsync(id)).RefundedAt);

            await StandIn.SignInAsync(userId);
            // Starting at 300, less 100 for the shop item and 50 for the in-game purchase, plus
            // the 100 refunded, leaves 250.
            Assert.Equal(250, (await ApiHandler.GetBalanceAsync()).CashBalance);
            // The newest ledger entry is the refund, read through the friendly reason name.
            Assert.Equal("Refund", CashReasons.Friendly((await ApiHandler.GetLedgerAsync(50)).First().Reason));
        }

        [Fact]
        public async Task ServerShopItemsAndPurchases()
        {
            string userId = await StandIn.RegisterAsync();
            long userNo = await Game.LinkAsync(userId);
            int key = StandIn.NewItemKey();
            await StandIn.SignInAdminAsync();
            Assert.NotNull(await ApiHandler.MarketCreateItemAsync(1, 1, key, 0, 1000));
            // The server shop price reads the market base price of 1000 set just above.
            Assert.Equal(1000, (await ApiHandler.AdminServerShopPriceAsync(key, 0)).MarketPrice);
            // Main key 1 is the silver entry of a wallet (its count is what Silver reports), so
            // this gives the player 5000 silver.
            Assert.True(await ApiHandler.MarketAddWalletItemAsync(userNo, 1, 0, 5000));

            // The unit price is the market price times the multiplier: 1000 × 1.5 = 1500.
            var (saved, id) = await ApiHandler.AdminServerShopSaveAsync(new ServerShopItem { MainKey = key, ItemName = "Potion", MarketMultiplier = 1.5m, MaxPerPurchase = 3, IsActive = true });
            Assert.True(saved.Success, saved.Message);
            // Key + 1 has no market item, so saving a shop item for it is refused.
            Assert.False((await ApiHandler.AdminServerShopSaveAsync(new ServerShopItem { MainKey = key + 1, ItemName = "Not listed", MarketMultiplier = 1, IsActive = true })).result.Success);
            Assert.Equal(1500, (await ApiHandler.AdminServerShopListAsync()).Single(i => i.Id == id).UnitPrice);

            // The player's side of a purchase is MarketTests'; staff see it on the profile.
            await StandIn.SignInAsync(userId);
            // Buying 2 at the expected unit price of 1500 records Spent as 3000 on the staff
            // profile.
            Assert.True((await ApiHandler.ServerShopBuyAsync(id, 2, 1500)).Success);
            await StandIn.SignInAdminAsync();
            var p = Assert.Single(await ApiHandler.AdminServerShopPurchasesAsync(await Accounts.IdAsync(userId)));
            Assert.Equal((id, 2L, 3000L), (p.ItemId, p.Quantity, p.Spent));

            Assert.True((await ApiHandler.AdminServerShopSetActiveAsync(id, false)).Success);
            await StandIn.SignInAsync(userId);
            // Once the item is inactive, the player can no longer buy it.
            Assert.False((await ApiHandler.ServerShopBuyAsync(id, 1, 1500)).Success);
            await StandIn.SignInAdminAsync();
            Assert.True((await ApiHandler.AdminServerShopDeleteAsync(id)).Success);
            Assert.DoesNotContain(await ApiHandler.AdminServerShopListAsync(), i => i.Id == id);
        }

        [Fact]
        public async Task GiftCodeCreatedRedeemedUpdatedAndDeleted()
        {
            string first = await StandIn.RegisterAsync(), second = await StandIn.RegisterAsync(), third = await StandIn.RegisterAsync();
            string text = "GIFT" + StandIn.NewItemKey();
            await StandIn.SignInAdminAsync();
            // The code allows 3 redemptions and awards 250 cash plus one item line of two 4242s;
            // creating the same code text again is refused.
            var created = await ApiHandler.AdminCreateGiftCodeAsync(text, "Launch gift", 3, true, null, null, 250,
                new List<AdminGiftCodeItem> { new AdminGiftCodeItem { GameItemId = 4242, Quantity = 2 } });
            Assert.True(created.Success, created.Message);
            Assert.False((await ApiHandler.AdminCreateGiftCodeAsync(text, "again", null, false, null, null, 1, null)).Success);

            await StandIn.SignInAsync(first);
            Assert.False((await ApiHandler.RedeemGiftCodeAsync("NOT" + text)).Success);
            // Redeeming the lowercase form succeeds, so matching ignores case; a new player ends
            // at 250, and ItemsAwarded counts the one item line.
            var r = await ApiHandler.RedeemGiftCodeAsync(text.ToLowerInvariant());
            Assert.True(r.Success, r.Message);
            Assert.Equal((250, 250L, 1), (r.CashAwarded, r.NewBalance, r.ItemsAwarded));
            // The same player cannot redeem the code twice.
            Assert.False((await ApiHandler.RedeemGiftCodeAsync(text)).Success);

            await StandIn.SignInAdminAsync();
            // The item reward is queued as a pending delivery with source GiftCode.
            Assert.Contains(await ApiHandler.AdminListDeliveriesAsync("Pending"), x => x.UserId == first && x.GameItemId == 4242 && x.Source == "GiftCode");
            // Lowering the limit to 2 means the second player's redemption uses it up, and the
            // third is refused.
            Assert.True((await ApiHandler.AdminUpdateGiftCodeAsync(created.Id, "Launch gift!", 2, false, null, false)).Success);
            await StandIn.SignInAsync(second);
            Assert.True((await ApiHandler.RedeemGiftCodeAsync(text)).Success);
            await StandIn.SignInAsync(third);
            Assert.False((await ApiHandler.RedeemGiftCodeAsync(text)).Success);

            await StandIn.SignInAdminAsync();
            var detail = await ApiHandler.AdminGetGiftCodeAsync(created.Id);
            Assert.Equal(("Launch gift!", 2, 2), (detail.Name, detail.MaxRedemptions, detail.RedemptionsUsed));
            // Redemptions are listed in the order they happened.
            Assert.Equal(new[] { first, second }, detail.Redemptions.Select(x => x.UserId));
            Assert.True((await ApiHandler.AdminDeleteGiftCodeAsync(created.Id)).Success);
            Assert.DoesNotContain(await ApiHandler.AdminListGiftCodesAsync(), c => c.Id == created.Id);
        }

        [Fact]
        public async Task TradesListedAndTheTradingSwitch()
        {
            string from = await StandIn.RegisterAsync(), to = await StandIn.RegisterAsync();
            long fromNo = await Game.LinkAsync(from), toNo = await Game.LinkAsync(to);
            int key = StandIn.NewItemKey();
            await StandIn.SignInAdminAsync();
            Assert.True(await ApiHandler.MarketAddWalletItemAsync(fromNo, key, 0, 5));
            // Key 1 is silver, so this gives the receiving player 100 silver.
            Assert.True(await ApiHandler.MarketAddWalletItemAsync(toNo, 1, 0, 100));

            await StandIn.SignInAsync(from);
            var offer = new[] { new TradeItem { MainKey = key, Quantity = 2 } };
            // Two of the five held items are offered for 100 silver; the offer of 9 is refused
            // because it exceeds the holding.
            Assert.True((await ApiHandler.MarketCreateTradeAsync(to, 0, 100, "for you", offer, null)).Success);
            Assert.False((await ApiHandler.MarketCreateTradeAsync(to, 0, 100, "too many", new[] { new TradeItem { MainKey = key, Quantity = 9 } }, null)).Success);
            Guid live = (await ApiHandler.LiveTradeInviteAsync(to)).SessionId.Value;

            await StandIn.SignInAdminAsync();
            var t = Assert.Single(await ApiHandler.AdminListTradesAsync("Pending"), x => x.FromUserId == from);
            Assert.Equal((to, 100L, key), (t.ToUserId, t.AskingSilver, t.OfferItems.Single().MainKey));
            var s = Assert.Single(await ApiHandler.AdminListLiveTradesAsync("Pending"), x => x.Id == live);
            Assert.Equal((from, to), (s.UserAId, s.UserBId));
            // A live invite stays Pending rather than Active until the other player accepts it.
            Assert.DoesNotContain(await ApiHandler.AdminListLiveTradesAsync("Active"), x => x.Id == live);
            // Trading is off server-wide from here on, so the finally block turns it back on
            // whatever fails.
            Assert.True((await ApiHandler.AdminSetTradingEnabledAsync(false)).Success);
            try
            {
                Assert.False((await ApiHandler.AdminGetTradeControlsAsync()).TradingEnabled);
                await StandIn.SignInAsync(from);
                Assert.False((await ApiHandler.MarketCreateTradeAsync(to, 0, 100, "again", offer, null)).Success);
                await StandIn.SignInAsync(to);
                Assert.False((await ApiHandler.MarketAcceptTradeAsync(t.Id)).Success);
            }
            finally
            {
                await StandIn.SignInAdminAsync();
                await ApiHandler.AdminSetTradingEnabledAsync(true);
            }
            Assert.True((await ApiHandler.AdminGetTradeControlsAsync()).TradingEnabled);
        }

        [Fact]
        public async Task TradeBansAddedAndRemoved()
        {
            string from = await StandIn.RegisterAsync(), to = await StandIn.RegisterAsync();
            long fromNo = await Game.LinkAsync(from);
            await Game.LinkAsync(to);
            int key = StandIn.NewItemKey();
            await StandIn.SignInAdminAsync();
            await ApiHandler.MarketAddWalletItemAsync(fromNo, key, 0, 5);
            Assert.True((await ApiHandler.AdminAddTradeBanAsync(key, "duped")).Success);
            // Banning a key that is already banned is refused.
            Assert.False((await ApiHandler.AdminAddTradeBanAsync(key, "again")).Success);
            Assert.Equal("duped", (await ApiHandler.AdminListTradeBansAsync()).Single(b => b.MainKey == key).Reason);

            await StandIn.SignInAsync(from);
            Assert.Contains(await ApiHandler.MarketTradeBansAsync(), b => b.MainKey == key);
            var offer = new[] { new TradeItem { MainKey = key, Quantity = 1 } };
            Assert.False((await ApiHandler.MarketCreateTradeAsync(to, 0, 0, null, offer, null)).Success);
            // The live session is opened and accepted while the ban holds, so the item can be
            // tried inside a session that already exists.
            Guid live = (await ApiHandler.LiveTradeInviteAsync(to)).SessionId.Value;
            await StandIn.SignInAsync(to);
            Assert.True((await ApiHandler.LiveTradeAcceptAsync(live)).Success);
            await StandIn.SignInAsync(from);
            Assert.False((await ApiHandler.LiveTradeSetItemAsync(live, key, 0, 1)).Success);

            await StandIn.SignInAdminAsync();
            // Removing the ban twice fails the second time; afterwards the same offer succeeds,
            // and so does the live session opened under the ban.
            Assert.True((await ApiHandler.AdminRemoveTradeBanAsync(key)).Success);
            Assert.False((await ApiHandler.AdminRemoveTradeBanAsync(key)).Success);
            await StandIn.SignInAsync(from);
            Assert.DoesNotContain(await ApiHandler.MarketTradeBansAsync(), b => b.MainKey == key);
            Assert.True((await ApiHandler.MarketCreateTradeAsync(to, 0, 0, null, offer, null)).Success);
            Assert.True((await ApiHandler.LiveTradeSetItemAsync(live, key, 0, 1)).Success);
        }

        [Fact]
        public async Task MailSentAndADeliveryRetried()
        {
            string linked = await StandIn.RegisterAsync(), waiting = await StandIn.RegisterAsync();
            await Game.LinkAsync(linked);
            await StandIn.SignInAdminAsync();
            // A single guard instance sends all three mails in this test.
            var guard = new AdminMailGuard();

            // For a linked player the recipient resolves to their id, while an unlinked player's
            // mail is queued with no resolved family.
            var sent = await guard.SendAsync(linked, null, 5001, 0, 3, "Sorry", "For the downtime.", null);
            Assert.True(sent.Success, sent.Message);
            Assert.Equal(linked, sent.ResolvedFamily);
            var queued = await guard.SendAsync(waiting, null, 5001, 0, 1, "Welcome", "Hello.", null);
            Assert.True(queued.Success, queued.Message);
            Assert.Null(queued.ResolvedFamily);
            // A name with no account fails with the error code rather than being queued.
            var nobody = await guard.SendAsync("nobody" + StandIn.NewItemKey(), null, 5001, 0, 1, "x", "y", null);
            Assert.Equal("errNoFamilyDoesNotExist", nobody.ErrorCode);

            var d = Assert.Single(await ApiHandler.AdminListDeliveriesAsync("Pending"), x => x.UserId == waiting);
            // Retrying before the player links fails and leaves the delivery pending; after
            // linking, the retry delivers it.
            Assert.False((await ApiHandler.AdminRetryDeliveryAsync(d.Id)).Success);
            await Game.LinkAsync(waiting);
            Assert.True((await ApiHandler.AdminRetryDeliveryAsync(d.Id)).Success);
            Assert.DoesNotContain(await ApiHandler.AdminListDeliveriesAsync("Pending"), x => x.Id == d.Id);
            var done = (await ApiHandler.AdminListDeliveriesAsync("All")).Single(x => x.Id == d.Id);
            // The send and two retries came before this check, and AttemptCount reads 3.
            Assert.Equal(("Delivered", 3), (done.Status, done.AttemptCount));
        }

        [Fact]
        public async Task MarketAdminBasePriceWalletsAndListings()
        {
            var (userId, userNo, key) = await PlayerAndItemAsync();
            // Creating the same key and level twice returns null; the change to 1500 is accepted
            // and the change to 50 is refused.
            Assert.Null(await ApiHandler.MarketCreateItemAsync(2, 3, key, 0, 1000));
            Assert.NotNull(await ApiHandler.MarketModifyItemAsync(key, 0, 1500));
            Assert.Null(await ApiHandler.MarketModifyItemAsync(key, 0, 50));
            Assert.Equal(1500, (await ApiHandler.MarketGetItemAsync(key, 0)).BasePrice);
            Assert.Equal(1500, (await ApiHandler.MarketSummariesAsync(2, 3, null, new[] { key })).Single().BasePrice);

            var player = Assert.Single(await ApiHandler.MarketListUsersAsync(userId));
            Assert.Equal(userNo, player.UserNo);
            Assert.True(await ApiHandler.MarketAddWalletItemAsync(userNo, key, 0, 3));
            Assert.NotNull(await ApiHandler.MarketSetWalletItemAsync(userNo, key, 0, 5));
            Assert.NotNull(await ApiHandler.MarketSetWalletItemAsync(userNo, 1, 0, 777));
            var w = await ApiHandler.MarketGetWalletAsync(userNo);
            Assert.Equal((777L, 5L), (w.Silver, w.Items.Single(i => i.MainKey == key).Count));
            Assert.NotNull(await ApiHandler.MarketDeleteWalletItemAsync(userNo, key, 0));
            Assert.DoesNotContain((await ApiHandler.MarketGetWalletAsync(userNo)).Items, i => i.MainKey == key);
            // An unknown userNo cannot receive wallet items.
            Assert.False(await ApiHandler.MarketAddWalletItemAsync(999999999, key, 0, 1));

            // Listing 5 at 1200, buying 2 succeeds, while buying 4 of the 3 left is refused; the
            // listing then shows 3 left, 2 sold and 2 × 1200 = 2400 collected.
            Assert.NotNull(await ApiHandler.MarketCreateListingAsync(key, 0, 0, 5, 1200));
            var sell = (await ApiHandler.MarketVariantsAsync(key)).Sells.Single();
            Assert.NotNull(await ApiHandler.MarketBuyFromSellAsync(sell.SellNo, 2));
            Assert.Null(await ApiHandler.MarketBuyFromSellAsync(sell.SellNo, 4));
            sell = (await ApiHandler.MarketVariantsAsync(key)).Sells.Single();
            Assert.Equal((3L, 2L, 2400L), (sell.LeftCount, sell.SoldCount, sell.AccumulateMoney));
            // Cancelling returns the 3 unsold items and pays out the 2400 silver, and no sell
            // listing remains.
            var closed = await ApiHandler.MarketCancelListingAsync(sell.SellNo);
            Assert.Equal((1, 3L, 2400L), (closed.Rows, closed.RefundedQty, closed.PaidSilver));
            Assert.Empty((await ApiHandler.MarketVariantsAsync(key)).Sells);
        }

        [Fact]
        public async Task MarketAdminEntriesBlockedAdjustedAndBroadcast()
        {
            var (_, userNo, key) = await PlayerAndItemAsync();
            Assert.NotNull(await ApiHandler.MarketCreateItemAsync(2, 3, key, 5, 8000));
            Assert.NotNull(await ApiHandler.MarketSetBlockedAsync(key, 5, true));
            // Groups are ordered by level: level 0 open, level 5 blocked.
            Assert.Equal(new[] { (0, false), (5, true) }, (await ApiHandler.MarketGroupsAsync(key)).Select(g => (g.MaxLevel, g.Blocked)));
            Assert.True((await ApiHandler.MarketGetItemAsync(key, 5)).Blocked);

            // +20% moves both entries; the +5, near its top, stops there (10x what it was registered at).
            Assert.NotNull(await ApiHandler.MarketModifyItemAsync(key, 5, 70_000));
            Assert.Equal(2, (await ApiHandler.MarketAdjustAllAsync(key, 20)).Rows);
            // Level 0 goes from 1000 to 1200; level 5 would be 70,000 × 1.2 = 84,000 but stops at
            // 80,000, ten times its 8000.
            Assert.Equal(new[] { 1_200L, 80_000L }, (await ApiHandler.MarketGroupsAsync(key)).Select(g => g.BasePrice));

            // The broadcast gives every linked player 3 of the item at level 0, so Affected equals
            // the full user list fetched with no limit.
            var sent = await ApiHandler.MarketBroadcastAsync(key, 0, 3);
            Assert.Equal((await ApiHandler.MarketListUsersAsync(null, int.MaxValue)).Count, sent.Affected);
            Assert.Equal(3, (await ApiHandler.MarketGetWalletAsync(userNo)).Items.Single(i => i.MainKey == key).Count);
        }

        [Fact]
        public async Task MarketAdminFillsAPreorderThenClosesItForItsOwner()
        {
            var (userId, userNo, key) = await PlayerAndItemAsync();
            Assert.NotNull(await ApiHandler.MarketSetWalletItemAsync(userNo, 1, 0, 5000));
            await StandIn.SignInAsync(userId);
            // A preorder for 5 at 1000 ties up all 5000 silver.
            long buyNo = (await ApiHandler.MarketBuyAsync(key, 0, 0, 1000, 5, true)).PreorderNo;

            await StandIn.SignInAdminAsync();
            Assert.NotNull(await ApiHandler.MarketFillPreorderAsync(buyNo, 2));
            // Filling 2 succeeds, while 4 is more than the 3 still open and is refused.
            Assert.Null(await ApiHandler.MarketFillPreorderAsync(buyNo, 4));
            // Closing refunds 3 × 1000 = 3000 silver and counts the 2 items already delivered,
            // which the wallet then shows.
            var closed = await ApiHandler.MarketCancelPreorderAsync(buyNo);
            Assert.Equal((1, userNo, 3_000L, 2L), (closed.Rows, closed.UserNo, closed.RefundedSilver, closed.DeliveredItems));
            var w = await ApiHandler.MarketGetWalletAsync(userNo);
            Assert.Equal((3_000L, 2L), (w.Silver, w.Items.Single(i => i.MainKey == key).Count));
            Assert.Empty((await ApiHandler.MarketVariantsAsync(key)).Buys);
        }

        [Fact]
        public async Task WebTradingSwitchClosesLauncherOrdersAndTheWebLogShowsThem()
        {
            var (userId, userNo, key) = await PlayerAndItemAsync();
            Assert.True(await ApiHandler.MarketAddWalletItemAsync(userNo, key, 0, 2));
            await StandIn.SignInAsync(userId);
            // One of the two held items is listed at 1000; its ListingNo is checked against the
            // web log later.
            long sellNo = (await ApiHandler.MarketSellAsync(key, 0, 0, false, 1000, 1)).ListingNo;

            await StandIn.SignInAdminAsync();
            Assert.True((await ApiHandler.MarketWebTradingAsync()).Enabled);
            // The setter returns the new state, so Enabled false confirms launcher trading is now
            // off; the finally block restores it.
            Assert.False((await ApiHandler.MarketSetWebTradingAsync(false)).Enabled);
            try
            {
                await StandIn.SignInAsync(userId);
                var orders = await ApiHandler.MarketOrdersAsync();
                Assert.False(orders.TradingOpen);
                Assert.NotNull(orders.TradingClosedReason);
                // While trading is off, both a new sell and cancelling the existing listing are
                // refused.
                Assert.False((await ApiHandler.MarketSellAsync(key, 0, 0, false, 1000, 1)).Success);
                Assert.False((await ApiHandler.MarketMyCancelListingAsync(sellNo)).Success);
            }
            finally
            {
                await StandIn.SignInAdminAsync();
                await ApiHandler.MarketSetWebTradingAsync(true);
            }
            Assert.True((await ApiHandler.MarketWebTradingAsync()).Enabled);
            var log = await ApiHandler.MarketWebLogAsync(userNo);
            // The log is newest first: the refused sell with OrderNo 0, then the accepted one; the
            // refused cancel adds no row.
            Assert.Equal(new[] { (false, 0L), (true, sellNo) }, log.Select(r => (r.Success, r.OrderNo)));
            Assert.All(log, r => Assert.Equal(("Sell", key, 1L, 1000L), (r.Action, r.MainKey, r.Quantity, r.Price)));
        }
    }
}
