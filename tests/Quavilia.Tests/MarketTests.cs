using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;
using static Quavilia.Libs.Newton;

namespace Quavilia.Tests
{
    /// <summary>
    /// The market, server shop, wishlist and trade windows' calls, as the windows make them. The
    /// catalogue (Iron Longsword 10001 at 120,000 and its +10 at 1,500,000; Leather Gloves 11001 at
    /// 80,000; Black Stone 20001 at 2,500; Copper Ore 20002 at 1,000; the blocked 30001; the A Coin
    /// 44001) and the shop rows are the stand-in's own starting data. Wallets are filled the way
    /// staff do it, through the market admin wallet calls. Each test lists its own items or prices,
    /// so what other tests leave on the market doesn't fill its orders.
    /// </summary>
    public class MarketTests
    {
        private const int Sword = 10001, Gloves = 11001, Stone = 20001, Ore = 20002, Coin = 44001;

        /// <summary>A new account whose wallet staff filled; it is signed in when this returns.</summary>
        private static async Task<(string userId, long userNo)> FundedUserAsync(long silver, params (int main, int sub, long qty)[] items)
        {
            string userId = await StandIn.RegisterAsync();
            await StandIn.SignInAdminAsync();
            var user = (await ApiHandler.MarketListUsersAsync(userId)).Single(u => u.UserId == userId);
            foreach (var i in items) Assert.True(await ApiHandler.MarketAddWalletItemAsync(user.UserNo, i.main, i.sub, i.qty));
            Assert.True((await ApiHandler.MarketSetWalletItemAsync(user.UserNo, 1, 0, silver)).Success);
            await StandIn.SignInAsync(userId);
            return (userId, user.UserNo);
        }

        private static long Count(MyWallet w, int main, int sub = 0) => w.Items.Where(i => i.MainKey == main && i.SubKey == sub && !i.Sealed).Sum(i => i.Count);

        [Fact]
        public async Task BrowseFiltersTheCatalogueAndOpensAnItem()
        {
            await StandIn.NewSignedInUserAsync();
            var all = await ApiHandler.MarketBrowseAsync();
            Assert.Equal(2, all.Single(r => r.MainKey == Sword).VariantCount);
            Assert.DoesNotContain(all, r => r.MainKey == 30001);
            Assert.Contains(await ApiHandler.MarketBrowseAsync(activeOnly: false), r => r.MainKey == 30001);

            Assert.Equal(new[] { Gloves, Stone }, (await ApiHandler.MarketBrowseAsync(keys: new[] { Stone, Gloves })).Select(r => r.MainKey).OrderBy(k => k));
            Assert.Equal(Ore, (await ApiHandler.MarketBrowseAsync(Ore.ToString())).Single().MainKey);
            Assert.Equal(Gloves, (await ApiHandler.MarketBrowseAsync(mainCategory: 15, subCategory: 3)).Single().MainKey);

            var item = await ApiHandler.MarketItemDetailAsync(Sword);
            Assert.Equal(new[] { 0, 10 }, item.Entries.Select(e => e.SubKey));
            var prices = await ApiHandler.MarketPriceLevelsAsync(Sword, 10);
            Assert.True(prices.Success);
            Assert.Contains(1_500_000L, prices.Prices);
        }

        [Fact]
        public async Task ListAnItemFromTheWalletForSale()
        {
            await FundedUserAsync(0, (Gloves, 0, 5));
            Assert.False((await ApiHandler.MarketSellAsync(Gloves, 0, 0, false, 80_000, 6)).Success);
            Assert.False((await ApiHandler.MarketSellAsync(Gloves, 0, 0, false, 200_000, 3)).Success);

            var sell = await ApiHandler.MarketSellAsync(Gloves, 0, 0, false, 80_000, 3);
            Assert.True(sell.Success, sell.Message);
            Assert.Equal(3, sell.Listed);
            Assert.Equal(2, Count(await ApiHandler.MarketMyWalletAsync(), Gloves));
            var listing = (await ApiHandler.MarketOrdersAsync()).Listings.Single();
            Assert.Equal((sell.ListingNo, 3L, 80_000L), (listing.SellNo, listing.Left, listing.PricePerOne));

            // One listing per item at a time; a second sale is refused until it is changed.
            Assert.False((await ApiHandler.MarketSellAsync(Gloves, 0, 0, false, 80_000, 1)).Success);
        }

        [Fact]
        public async Task BuyFromAnotherAccountMovesSilverAndItems()
        {
            var (seller, _) = await FundedUserAsync(0, (Stone, 0, 4));
            Assert.True((await ApiHandler.MarketSellAsync(Stone, 0, 0, false, 1_750, 4)).Success);
            Assert.False((await ApiHandler.MarketBuyAsync(Stone, 0, 0, 1_750, 1, false)).Success);

            await FundedUserAsync(100_000);
            Assert.False((await ApiHandler.MarketBuyAsync(Stone, 0, 0, 1_750, 100, false)).Success);
            var buy = await ApiHandler.MarketBuyAsync(Stone, 0, 0, 1_750, 3, false);
            Assert.True(buy.Success, buy.Message);
            Assert.Equal((3L, 5_250L), (buy.Bought, buy.Spent));
            var wallet = await ApiHandler.MarketMyWalletAsync();
            Assert.Equal((94_750L, 3L), (wallet.Silver, Count(wallet, Stone)));

            await StandIn.SignInAsync(seller);
            var listing = (await ApiHandler.MarketOrdersAsync()).Listings.Single();
            Assert.Equal((1L, 3L, 4_436L), (listing.Left, listing.SoldToCollect, listing.SilverToCollect));
            var collected = await ApiHandler.MarketMyCollectListingAsync(listing.SellNo);
            Assert.Equal((3L, 4_436L, false), (collected.Count, collected.Silver, collected.Closed));
            Assert.Equal(4_436, (await ApiHandler.MarketMyWalletAsync()).Silver);
        }

        [Fact]
        public async Task PreorderFilledByASaleThenCollectedAndCancelled()
        {
            var (buyer, _) = await FundedUserAsync(10_000);
            var pre = await ApiHandler.MarketBuyAsync(Ore, 0, 0, 1_000, 5, true);
            Assert.True(pre.Success, pre.Message);
            Assert.Equal((0L, 5L, 5_000L, 5_000L), (pre.Bought, pre.Preordered, pre.Escrow, pre.SilverAfter));

            await FundedUserAsync(0, (Ore, 0, 3));
            var sell = await ApiHandler.MarketSellAsync(Ore, 0, 0, false, 950, 3);
            Assert.Equal((3L, 0L, 3_000L, 2_535L), (sell.Sold, sell.Listed, sell.EarnedBeforeTax, sell.Earned));

            await StandIn.SignInAsync(buyer);
            var order = (await ApiHandler.MarketOrdersAsync()).Preorders.Single();
            Assert.Equal((2L, 3L, 2_000L), (order.Left, order.ItemsToCollect, order.Escrow));
            Assert.Equal(3, (await ApiHandler.MarketMyCollectPreorderAsync(order.BuyNo)).Count);
            var cancel = await ApiHandler.MarketMyCancelPreorderAsync(order.BuyNo);
            Assert.True(cancel.Closed);
            var wallet = await ApiHandler.MarketMyWalletAsync();
            Assert.Equal((7_000L, 3L), (wallet.Silver, Count(wallet, Ore)));
            Assert.Empty((await ApiHandler.MarketOrdersAsync()).Preorders);
        }

        [Fact]
        public async Task CollectAndCancelAListing()
        {
            var (seller, _) = await FundedUserAsync(0, (Sword, 0, 3));
            long sellNo = (await ApiHandler.MarketSellAsync(Sword, 0, 0, false, 84_000, 3)).ListingNo;
            await FundedUserAsync(84_000);
            Assert.Equal(1, (await ApiHandler.MarketBuyAsync(Sword, 0, 0, 84_000, 1, false)).Bought);

            await StandIn.SignInAsync(seller);
            var collected = await ApiHandler.MarketMyCollectListingAsync(sellNo);
            Assert.Equal((1L, 70_980L, 84_000L), (collected.Count, collected.Silver, collected.SilverBeforeTax));
            var part = await ApiHandler.MarketMyCancelListingAsync(sellNo, 1);
            Assert.Equal((1L, false), (part.Count, part.Closed));
            Assert.Equal(1, (await ApiHandler.MarketOrdersAsync()).Listings.Single().Left);
            Assert.True((await ApiHandler.MarketMyCancelListingAsync(sellNo)).Closed);
            var wallet = await ApiHandler.MarketMyWalletAsync();
            Assert.Equal((70_980L, 2L), (wallet.Silver, Count(wallet, Sword)));
            Assert.Empty((await ApiHandler.MarketOrdersAsync()).Listings);
            Assert.False((await ApiHandler.MarketMyCollectListingAsync(sellNo)).Success);
        }

        [Fact]
        public async Task ServerShopBuyWithItsLimits()
        {
            await FundedUserAsync(60_000);
            var rows = await ApiHandler.ServerShopListAsync();
            var stone = rows.Single(r => r.MainKey == Stone);
            var ore = rows.Single(r => r.MainKey == Ore);
            Assert.Equal((3_000L, 500L), (stone.UnitPrice, stone.LeftToday.Value));

            var buy = await ApiHandler.ServerShopBuyAsync(stone.Id, 5, stone.UnitPrice);
            Assert.True(buy.Success, buy.Headline);
            Assert.Equal((5L, 15_000L), (buy.OutputCount, buy.SpentSilver));
            var wallet = await ApiHandler.MarketMyWalletAsync();
            Assert.Equal((45_000L, 5L), (wallet.Silver, Count(wallet, Stone)));
            Assert.Equal(5, (await ApiHandler.ServerShopListAsync()).Single(r => r.Id == stone.Id).BoughtToday);

            // A stale price, more than one purchase may take, more than today's limit, more than the wallet holds.
            Assert.False((await ApiHandler.ServerShopBuyAsync(stone.Id, 1, stone.UnitPrice - 1)).Success);
            Assert.False((await ApiHandler.ServerShopBuyAsync(ore.Id, ore.MaxPerPurchase.Value + 1, ore.UnitPrice)).Success);
            Assert.True((await ApiHandler.ServerShopBuyAsync(ore.Id, 10, ore.UnitPrice)).Success);
            Assert.True((await ApiHandler.ServerShopBuyAsync(ore.Id, 10, ore.UnitPrice)).Success);
            Assert.False((await ApiHandler.ServerShopBuyAsync(ore.Id, 1, ore.UnitPrice)).Success);
            Assert.False((await ApiHandler.ServerShopBuyAsync(stone.Id, 6, stone.UnitPrice)).Success);
            Assert.Equal(20, Count(await ApiHandler.MarketMyWalletAsync(), Ore));
        }

        [Fact]
        public async Task CoinExchangeOpensAtAPriceAndStaffCancelAPlayersOrders()
        {
            var (userId, userNo) = await FundedUserAsync(0, (Coin, 0, 10));
            try
            {
                Assert.False((await ApiHandler.MarketSellAsync(Coin, 0, 0, false, 1_500_000, 4)).Success);

                await StandIn.SignInAdminAsync();
                var open = await ApiHandler.MarketSetCoinExchangeAsync(true, 2_000_000);
                Assert.Equal((true, 1_850_000L, 2_150_000L), (open.Enabled, open.Low, open.High));

                await StandIn.SignInAsync(userId);
                Assert.False((await ApiHandler.MarketSellAsync(Coin, 0, 0, false, 1_500_000, 4)).Success);
                Assert.True((await ApiHandler.MarketSellAsync(Coin, 0, 0, false, 2_000_000, 4)).Success);

                await StandIn.SignInAdminAsync();
                var listed = await ApiHandler.MarketCoinExchangeAsync();
                Assert.Equal((4L, 1), (listed.ListedCoins, listed.Listings));
                Assert.True((await ApiHandler.MarketCancelCoinExchangeOrdersAsync(userNo)).Success);
                Assert.Equal(0, (await ApiHandler.MarketCoinExchangeAsync()).ListedCoins);
                Assert.Equal(10, (await ApiHandler.MarketGetWalletAsync(userNo)).Items.Single(i => i.MainKey == Coin).Count);
            }
            finally
            {
                await StandIn.SignInAdminAsync();
                await ApiHandler.MarketSetCoinExchangeAsync(false, 1_500_000);
            }
        }

        [Fact]
        public async Task SellToServerBuysWaitingListingsWithinItsRules()
        {
            var (userId, _) = await FundedUserAsync(0, (Gloves, 0, 2), (Sword, 10, 1));
            await StandIn.SignInAdminAsync();
            try
            {
                Assert.False((await ApiHandler.MarketSetSellToServerAsync(true, 1.5m, 0, 0, "")).Working);
                var on = await ApiHandler.MarketSetSellToServerAsync(true, 0.5m, 0, 40_000, "1");
                Assert.True(on.Working);
                Assert.Equal((0.5m, 40_000L, "1"), (on.Rate, on.DailyLimit, on.RefuseCategories));

                // Half the gloves' 80,000 base, untaxed, for one pair within the day's 40,000; the
                // sword's category is refused.
                await StandIn.SignInAsync(userId);
                long gloves = (await ApiHandler.MarketSellAsync(Gloves, 0, 0, false, 96_000, 2)).ListingNo;
                long sword = (await ApiHandler.MarketSellAsync(Sword, 10, 10, false, 1_500_000, 1)).ListingNo;
                var orders = await ApiHandler.MarketOrdersAsync();
                var g = orders.Listings.Single(l => l.SellNo == gloves);
                Assert.Equal((1L, 1L, 40_000L), (g.Left, g.SoldToCollect, g.SilverToCollect));
                Assert.Equal(1, orders.Listings.Single(l => l.SellNo == sword).Left);
                Assert.Equal(40_000, (await ApiHandler.MarketMyCollectListingAsync(gloves)).Silver);
                await ApiHandler.MarketMyCancelListingAsync(gloves);
                await ApiHandler.MarketMyCancelListingAsync(sword);
            }
            finally
            {
                await StandIn.SignInAdminAsync();
                await ApiHandler.MarketSetSellToServerAsync(false, 0.5m, 24, 0, "");
            }
        }

        [Fact]
        public async Task WishlistAddAlertAndRemove()
        {
            string wisher = await StandIn.NewSignedInUserAsync();
            Assert.True((await ApiHandler.WishlistUpsertAsync(Sword, 1_400_000)).Success);
            Assert.False((await ApiHandler.WishlistUpsertAsync(999_999, 0)).Success);
            Assert.Null((await ApiHandler.WishlistListAsync()).Single().LastTrigger);

            // A listing at or under the max price alerts; one over it doesn't.
            await FundedUserAsync(0, (Sword, 0, 1), (Sword, 10, 1));
            long cheap = (await ApiHandler.MarketSellAsync(Sword, 0, 0, false, 156_000, 1)).ListingNo;
            long dear = (await ApiHandler.MarketSellAsync(Sword, 10, 10, false, 1_500_000, 1)).ListingNo;
            await ApiHandler.MarketMyCancelListingAsync(cheap);
            await ApiHandler.MarketMyCancelListingAsync(dear);

            await StandIn.SignInAsync(wisher);
            var alert = (await ApiHandler.WishlistAlertsAsync()).Single();
            Assert.Equal((Sword, 156_000L, 1, (DateTime?)null), (alert.MainKey, alert.PricePerOne, alert.StockMatched, alert.SeenAt));
            Assert.NotNull((await ApiHandler.WishlistListAsync()).Single().LastTrigger);
            Assert.True((await ApiHandler.WishlistMarkSeenAsync()).Success);
            Assert.NotNull((await ApiHandler.WishlistAlertsAsync()).Single().SeenAt);

            Assert.True((await ApiHandler.WishlistRemoveAsync(Sword)).Success);
            Assert.Empty(await ApiHandler.WishlistListAsync());
            Assert.False((await ApiHandler.WishlistRemoveAsync(Sword)).Success);
        }

        [Fact]
        public async Task ProposedTradeAcceptedSwapsBothSides()
        {
            var (to, _) = await FundedUserAsync(0, (Ore, 0, 3));
            var (from, _) = await FundedUserAsync(5_000, (Gloves, 0, 2));
            var offer = new[] { new TradeItem { MainKey = Gloves, Quantity = 2 } };
            var ask = new[] { new TradeItem { MainKey = Ore, Quantity = 3 } };
            Assert.False((await ApiHandler.MarketCreateTradeAsync(to, 5_001, 0, null, offer, ask)).Success);
            var made = await ApiHandler.MarketCreateTradeAsync(to, 5_000, 0, "For your ore", offer, ask);
            Assert.True(made.Success, made.Message);
            var held = await ApiHandler.MarketMyWalletAsync();
            Assert.Equal((0L, 0L), (held.Silver, Count(held, Gloves)));

            await StandIn.SignInAsync(to);
            var incoming = (await ApiHandler.MarketIncomingTradesAsync()).Single();
            Assert.Equal((made.TradeId.Value, "Pending", from), (incoming.Id, incoming.Status, incoming.FromUserId));
            Assert.True((await ApiHandler.MarketAcceptTradeAsync(incoming.Id)).Success);
            var mine = await ApiHandler.MarketMyWalletAsync();
            Assert.Equal((5_000L, 2L, 0L), (mine.Silver, Count(mine, Gloves), Count(mine, Ore)));

            await StandIn.SignInAsync(from);
            Assert.Equal(3, Count(await ApiHandler.MarketMyWalletAsync(), Ore));
            Assert.Equal("Accepted", (await ApiHandler.MarketOutgoingTradesAsync()).Single().Status);
        }

        [Fact]
        public async Task ProposedTradeRejectedOrCancelledReturnsTheOffer()
        {
            var (to, _) = await FundedUserAsync(0);
            var (from, _) = await FundedUserAsync(3_000);
            var ask = new[] { new TradeItem { MainKey = Ore, Quantity = 1 } };
            Guid first = (await ApiHandler.MarketCreateTradeAsync(to, 1_000, 0, null, null, ask)).TradeId.Value;
            Guid second = (await ApiHandler.MarketCreateTradeAsync(to, 2_000, 0, null, null, ask)).TradeId.Value;
            Assert.Equal(0, (await ApiHandler.MarketMyWalletAsync()).Silver);
            Assert.False((await ApiHandler.MarketAcceptTradeAsync(first)).Success);

            await StandIn.SignInAsync(to);
            Assert.False((await ApiHandler.MarketAcceptTradeAsync(first)).Success);
            Assert.False((await ApiHandler.MarketCancelTradeAsync(second)).Success);
            Assert.True((await ApiHandler.MarketRejectTradeAsync(first)).Success);

            await StandIn.SignInAsync(from);
            Assert.Equal(1_000, (await ApiHandler.MarketMyWalletAsync()).Silver);
            Assert.True((await ApiHandler.MarketCancelTradeAsync(second)).Success);
            Assert.False((await ApiHandler.MarketCancelTradeAsync(second)).Success);
            Assert.Equal(3_000, (await ApiHandler.MarketMyWalletAsync()).Silver);
            Assert.Equal(new[] { "Cancelled", "Rejected" }, (await ApiHandler.MarketOutgoingTradesAsync()).Select(t => t.Status).OrderBy(x => x));
        }

        [Fact]
        public async Task LiveTradeFromInviteThroughLockInAndConfirmToCompletion()
        {
            var (b, _) = await FundedUserAsync(0, (Stone, 0, 3));
            var (a, _) = await FundedUserAsync(50_000);
            Guid id = (await ApiHandler.LiveTradeInviteAsync(b)).SessionId.Value;
            Assert.False((await ApiHandler.LiveTradeSetSilverAsync(id, 10_000)).Success);

            await StandIn.SignInAsync(b);
            var invite = (await ApiHandler.LiveTradeInvitesAsync()).Single();
            Assert.Equal((id, "Pending", a), (invite.Id, invite.Status, invite.UserAId));
            Assert.True((await ApiHandler.LiveTradeAcceptAsync(id)).Success);
            Assert.Empty(await ApiHandler.LiveTradeInvitesAsync());
            Assert.False((await ApiHandler.LiveTradeSetItemAsync(id, Stone, 0, 4)).Success);
            Assert.True((await ApiHandler.LiveTradeSetItemAsync(id, Stone, 0, 2)).Success);
            Assert.True((await ApiHandler.LiveTradeLockInAsync(id, (await ApiHandler.LiveTradeStateAsync(id)).Revision)).Success);

            // A's change voids B's lock, which was on the offer before it; a stale lock-in is refused.
            await StandIn.SignInAsync(a);
            long before = (await ApiHandler.LiveTradeStateAsync(id)).Revision;
            Assert.True((await ApiHandler.LiveTradeSetSilverAsync(id, 10_000)).Success);
            var state = await ApiHandler.LiveTradeStateAsync(id);
            Assert.False(state.LockedB);
            Assert.False((await ApiHandler.LiveTradeLockInAsync(id, before)).Success);
            Assert.True((await ApiHandler.LiveTradeLockInAsync(id, state.Revision)).Success);
            Assert.False((await ApiHandler.LiveTradeConfirmAsync(id)).Success);

            await StandIn.SignInAsync(b);
            Assert.True((await ApiHandler.LiveTradeLockInAsync(id, state.Revision)).Success);
            var first = await ApiHandler.LiveTradeConfirmAsync(id);
            Assert.True(first.Success && !first.Executed, first.Message);

            await StandIn.SignInAsync(a);
            Assert.True((await ApiHandler.LiveTradeConfirmAsync(id)).Executed);
            Assert.Equal("Completed", (await ApiHandler.LiveTradeStateAsync(id)).Status);
            var wa = await ApiHandler.MarketMyWalletAsync();
            Assert.Equal((40_000L, 2L), (wa.Silver, Count(wa, Stone)));
            await StandIn.SignInAsync(b);
            var wb = await ApiHandler.MarketMyWalletAsync();
            Assert.Equal((10_000L, 1L), (wb.Silver, Count(wb, Stone)));
        }

        [Fact]
        public async Task LiveTradeCancelledWhileInvitedOrOpen()
        {
            var (b, _) = await FundedUserAsync(0);
            var (a, _) = await FundedUserAsync(1_000);
            Guid invited = (await ApiHandler.LiveTradeInviteAsync(b)).SessionId.Value;
            Guid open = (await ApiHandler.LiveTradeInviteAsync(b)).SessionId.Value;
            Assert.True((await ApiHandler.LiveTradeCancelAsync(invited, "Window closed.")).Success);

            await StandIn.SignInAsync(b);
            Assert.Equal(open, (await ApiHandler.LiveTradeInvitesAsync()).Single().Id);
            Assert.False((await ApiHandler.LiveTradeAcceptAsync(invited)).Success);
            Assert.True((await ApiHandler.LiveTradeAcceptAsync(open)).Success);
            Assert.True((await ApiHandler.LiveTradeCancelAsync(open, "Changed my mind.")).Success);

            await StandIn.SignInAsync(a);
            var state = await ApiHandler.LiveTradeStateAsync(open);
            Assert.Equal(("Cancelled", "Changed my mind."), (state.Status, state.StatusReason));
            Assert.False((await ApiHandler.LiveTradeSetSilverAsync(open, 500)).Success);
            Assert.Equal(new[] { "Cancelled", "Cancelled" }, (await ApiHandler.LiveTradeMineAsync()).Select(s => s.Status));
        }
    }
}
