/*
 * Calls ApiHandler's market, server shop, wishlist, trade and live trade methods and checks the
 * silver and item counts that follow. Every call acts as whoever was last signed in, so tests
 * switch between staff, seller and buyer with SignInAdminAsync and SignInAsync. The order of those
 * switches decides who each call acts for. NewItemAsync registers entries, FundedUserAsync makes a
 * linked player with a filled wallet, and Count reads quantities back. Tests that change a shared
 * market switch put it back in finally.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;
using static Quavilia.Libs.Newton;

namespace Quavilia.Tests
{
    /// <summary>
    /// The market, server shop, wishlist and trade windows' calls, as the windows make them. Each
    /// test registers its own items on the market (as staff, with keys no other test uses) and
    /// fills wallets the way staff do it, through the market admin wallet calls, after the game
    /// has made the player's game account.
    /// </summary>
    public class MarketTests
    {
        /// <summary>
        /// A fixed key, unlike the per-test ones from NewItemKey; the coin exchange test registers
        /// it and closes the exchange again in finally.
        /// </summary>
        private const int Coin = 44001;

        /// <summary>A market entry for this test alone; staff must be signed in.</summary>
        private static async Task<int> NewItemAsync(long basePrice, int mainCategory = 25, int subCategory = 8)
        {
            int key = StandIn.NewItemKey();
            // Registers only the +0 entry of a fresh key; callers add higher entries with a
            // further MarketCreateItemAsync.
            Assert.NotNull(await ApiHandler.MarketCreateItemAsync(mainCategory, subCategory, key, 0, basePrice));
            return key;
        }

        /// <summary>A new player with a game account whose wallet staff filled; signed in when this returns.</summary>
        private static async Task<(string userId, long userNo)> FundedUserAsync(long silver, params (int main, int sub, long qty)[] items)
        {
            string userId = await StandIn.RegisterAsync();
            // The new user gets a game account, and its user number is what the staff wallet calls
            // take.
            long userNo = await Game.LinkAsync(userId);
            // Wallet calls need staff, so this replaces the caller's session; anyone signed in
            // before must sign in again afterwards.
            await StandIn.SignInAdminAsync();
            foreach (var i in items) Assert.True(await ApiHandler.MarketAddWalletItemAsync(userNo, i.main, i.sub, i.qty));
            // Silver is set as a wallet entry with the given amount rather than added; zero or
            // less leaves it untouched.
            if (silver > 0) Assert.NotNull(await ApiHandler.MarketSetWalletItemAsync(userNo, 1, 0, silver));
            // Ends signed in as the new player, so the caller's next calls act as them.
            await StandIn.SignInAsync(userId);
            return (userId, userNo);
        }

        /// <summary>
        /// Sums every wallet row with that main and sub key; an item not held counts as 0.
        /// </summary>
        private static long Count(MyWallet w, int main, int sub = 0) => w.Items.Where(i => i.MainKey == main && i.SubKey == sub).Sum(i => i.Count);

        [Fact]
        public async Task BrowseFiltersTheMarketAndOpensAnItem()
        {
            await StandIn.SignInAdminAsync();
            // Two entries under one key: +0 at 10,000 here and +5 at 50,000 next.
            int lightstone = await NewItemAsync(10_000, 85, 7);
            Assert.NotNull(await ApiHandler.MarketCreateItemAsync(85, 7, lightstone, 5, 50_000));
            int ore = await NewItemAsync(1_000);
            Assert.NotNull(await ApiHandler.MarketCreateListingAsync(lightstone, 5, 5, 1, 50_000));
            Assert.NotNull(await ApiHandler.MarketCreateListingAsync(ore, 0, 0, 1, 1_000));
            // The ore is listed, then blocked.
            Assert.NotNull(await ApiHandler.MarketSetBlockedAsync(ore, 0, true));

            await StandIn.NewSignedInUserAsync();
            var both = await ApiHandler.MarketBrowseAsync(keys: new[] { ore, lightstone }, activeOnly: false);
            Assert.Equal(new[] { lightstone, ore }.OrderBy(k => k), both.Select(r => r.MainKey).OrderBy(k => k));
            // VariantCount counts both registered entries, and BasePrice is the +0 entry's 10,000,
            // not the +5 price.
            Assert.Equal((2, 10_000L), (both.Single(r => r.MainKey == lightstone).VariantCount, both.Single(r => r.MainKey == lightstone).BasePrice));
            // In stock: the listed +5 lightstone alone; the unlisted +0 and the blocked ore are left out.
            var inStock = Assert.Single(await ApiHandler.MarketBrowseAsync(keys: new[] { ore, lightstone }, activeOnly: true));
            Assert.Equal((lightstone, 1, 50_000L), (inStock.MainKey, inStock.VariantCount, inStock.BasePrice));
            // A text search on the key's digits finds the ore, blocked or not, when activeOnly is
            // false.
            Assert.Equal(ore, (await ApiHandler.MarketBrowseAsync(ore.ToString(), activeOnly: false)).Single().MainKey);
            var category = await ApiHandler.MarketBrowseAsync(mainCategory: 85, subCategory: 7, activeOnly: false);
            Assert.Contains(category, r => r.MainKey == lightstone);
            // Every row the category filter returns carries 85/7, whichever test registered it.
            Assert.All(category, r => Assert.Equal((85, 7), (r.MainCategory, r.SubCategory)));

            var item = await ApiHandler.MarketItemDetailAsync(lightstone);
            // Detail lists the entries by sub key, +0 then +5.
            Assert.Equal(new[] { 0, 5 }, item.Entries.Select(e => e.SubKey));
            var prices = await ApiHandler.MarketPriceLevelsAsync(lightstone, 5);
            Assert.True(prices.Success);
            // The price levels include the listed 50,000.
            Assert.Contains(50_000L, prices.Prices);
        }

        [Fact]
        public async Task ItemDataAndIconsComeFromTheRegisteredEntries()
        {
            await StandIn.SignInAdminAsync();
            int sword = await NewItemAsync(120_000, 1, 1);
            // The second entry makes +5 the highest level.
            Assert.NotNull(await ApiHandler.MarketCreateItemAsync(1, 1, sword, 5, 1_500_000));

            await StandIn.NewSignedInUserAsync();
            // Caps and names both report the highest registered level, 5.
            Assert.Equal(5, (await ApiHandler.MarketEnchantCapsAsync())[sword]);
            Assert.Equal(5, (await ApiHandler.MarketEnchantNamesAsync())[sword].Max);
            var stats = await ApiHandler.GetItemStatsAsync(sword);
            Assert.Equal(5, stats.MaxLevel);
            Assert.Equal(new[] { 0, 5 }, stats.Levels.Select(l => l.Level));
            // The next key number has no stats here, so the call gives null.
            Assert.Null(await ApiHandler.GetItemStatsAsync(sword + 1));

            // IconCdn is pointed here (read as GetLauncherInfoAsync reads it, which also configures
            // IconCdn, WPF), and draws each mapped icon from its key; the map answers 304 until it changes.
            var info = Newton.LauncherInfo.FromJson(await StandIn.Http.GetStringAsync(StandIn.Base + "/GetLauncherInfo.json"));
            // The first fetch, with no etag, returns the whole map and its etag; passing that etag
            // back reports notModified.
            var (map, etag, _) = await ApiHandler.GetItemIconsIfChangedAsync(null);
            Assert.True((await ApiHandler.GetItemIconsIfChangedAsync(etag)).notModified);
            var png = await StandIn.Http.GetByteArrayAsync(info.IconBase + "/" + IconNaming.ObjectKey(map[sword]));
            // Bytes 1 to 3 of a PNG file's signature spell "PNG", so this checks an image came
            // back for the sword's icon.
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
            await StandIn.SignInAdminAsync();
            // Registering any new item changes the map, so the old etag is no longer current.
            await NewItemAsync(1_000);
            Assert.False((await ApiHandler.GetItemIconsIfChangedAsync(etag)).notModified);
        }

        [Fact]
        public async Task ListAnItemFromTheWalletForSale()
        {
            await StandIn.SignInAdminAsync();
            int gloves = await NewItemAsync(80_000, 15, 3);
            await StandIn.NewSignedInUserAsync();
            // A registered user without a game account shows as unlinked, and selling fails.
            Assert.False((await ApiHandler.MarketMyWalletAsync()).GameLinked);
            Assert.False((await ApiHandler.MarketSellAsync(gloves, 0, 0, false, 80_000, 1)).Success);

            // FundedUserAsync signs in a different, linked user holding five pairs.
            await FundedUserAsync(0, (gloves, 0, 5));
            Assert.True((await ApiHandler.MarketMyWalletAsync()).GameLinked);
            // Six is more than the wallet holds.
            Assert.False((await ApiHandler.MarketSellAsync(gloves, 0, 0, false, 80_000, 6)).Success);
            // Eleven times the 80,000 base is refused as a price.
            Assert.False((await ApiHandler.MarketSellAsync(gloves, 0, 0, false, 80_000 * 11, 3)).Success);
            // Three of the five go on sale, leaving two in the wallet.
            var sell = await ApiHandler.MarketSellAsync(gloves, 0, 0, false, 80_000, 3);
            Assert.True(sell.Success, sell.Message);
            Assert.Equal(3, sell.Listed);
            Assert.Equal(2, Count(await ApiHandler.MarketMyWalletAsync(), gloves));
            var listing = (await ApiHandler.MarketOrdersAsync()).Listings.Single();
            // The listing carries the number the sale returned, all three left, and the price per
            // one.
            Assert.Equal((sell.ListingNo, 3L, 80_000L), (listing.SellNo, listing.Left, listing.PricePerOne));

            // One listing per item at a time; a second sale is refused until it is changed.
            Assert.False((await ApiHandler.MarketSellAsync(gloves, 0, 0, false, 80_000, 1)).Success);
        }

        /// <summary>
        /// The market shows silver in short forms ("1.5m") that AmountParse reads back; a player
        /// whose culture writes a decimal comma must get the same amount back, not ten times it.
        /// </summary>
        [Fact]
        public void SilverShortFormReadsBackUnderACommaDecimalCulture()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Set on the current thread only and restored in finally, so other tests on this
            // thread keep their culture; de-DE writes 1.5 as "1,5".
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.True(AmountParse.TryParse(AmountParse.Format(1_500_000), out long back));
                Assert.Equal(1_500_000, back);
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public async Task BuyFromAnotherAccountMovesSilverAndItems()
        {
            await StandIn.SignInAdminAsync();
            int stone = await NewItemAsync(2_500);
            var (seller, _) = await FundedUserAsync(0, (stone, 0, 4));
            // The seller lists all four at 1,750.
            Assert.True((await ApiHandler.MarketSellAsync(stone, 0, 0, false, 1_750, 4)).Success);
            // Still signed in as the seller, who has no silver and only their own listing to buy
            // from.
            Assert.False((await ApiHandler.MarketBuyAsync(stone, 0, 0, 1_750, 1, false)).Success);

            await FundedUserAsync(100_000);
            // 100 is more than the four listed, and 100 × 1,750 = 175,000 is more than the wallet.
            Assert.False((await ApiHandler.MarketBuyAsync(stone, 0, 0, 1_750, 100, false)).Success);
            // Offering 1,500 is under the 1,750 asked, and without a preorder nothing fills.
            Assert.False((await ApiHandler.MarketBuyAsync(stone, 0, 0, 1_500, 3, false)).Success);
            var buy = await ApiHandler.MarketBuyAsync(stone, 0, 0, 1_750, 3, false);
            Assert.True(buy.Success, buy.Message);
            // 3 × 1,750 = 5,250 spent, leaving 100,000 − 5,250 = 94,750.
            Assert.Equal((3L, 5_250L), (buy.Bought, buy.Spent));
            var wallet = await ApiHandler.MarketMyWalletAsync();
            Assert.Equal((94_750L, 3L), (wallet.Silver, Count(wallet, stone)));

            await StandIn.SignInAsync(seller);
            var listing = (await ApiHandler.MarketOrdersAsync()).Listings.Single();
            // One of four left, three sold worth 5,250, of which 4,436 would be paid now. Across
            // these tests the after-tax figure is 0.845 of the before: 5,250 × 0.845 = 4,436.25,
            // shown as 4,436; 3,000 gives 2,535; 84,000 gives 70,980.
            Assert.Equal((1L, 3L, 5_250L, 4_436L), (listing.Left, listing.SoldToCollect, listing.SilverToCollect, listing.PayoutIfCollectedNow));
        }

        [Fact]
        public async Task PreorderFilledByASaleThenCollectedAndCancelled()
        {
            await StandIn.SignInAdminAsync();
            int ore = await NewItemAsync(1_000);
            var (buyer, _) = await FundedUserAsync(10_000);
            // true asks for a preorder; with nothing listed, 5 × 1,000 = 5,000 goes to escrow and
            // 10,000 − 5,000 stays in the wallet.
            var pre = await ApiHandler.MarketBuyAsync(ore, 0, 0, 1_000, 5, true);
            Assert.True(pre.Success, pre.Message);
            Assert.Equal((0L, 5L, 5_000L, 5_000L), (pre.Bought, pre.Preordered, pre.Escrow, pre.SilverAfter));

            await FundedUserAsync(0, (ore, 0, 3));
            var sell = await ApiHandler.MarketSellAsync(ore, 0, 0, false, 950, 3);
            // Selling three at 950 fills the waiting preorder at its 1,000, so nothing is listed
            // and before tax is 3 × 1,000 = 3,000, not 2,850; after tax 2,535.
            Assert.Equal((3L, 0L, 3_000L, 2_535L), (sell.Sold, sell.Listed, sell.EarnedBeforeTax, sell.Earned));

            await StandIn.SignInAsync(buyer);
            var order = (await ApiHandler.MarketOrdersAsync()).Preorders.Single();
            // Two still wanted, three to collect, and escrow down to 2 × 1,000.
            Assert.Equal((2L, 3L, 2_000L), (order.Left, order.ItemsToCollect, order.Escrow));
            Assert.Equal(3, (await ApiHandler.MarketMyCollectPreorderAsync(order.BuyNo)).Count);
            Assert.True((await ApiHandler.MarketMyCancelPreorderAsync(order.BuyNo)).Closed);
            var wallet = await ApiHandler.MarketMyWalletAsync();
            // Cancelling returns the 2,000 left in escrow, 5,000 + 2,000 = 7,000, beside the three
            // collected ore.
            Assert.Equal((7_000L, 3L), (wallet.Silver, Count(wallet, ore)));
            Assert.Empty((await ApiHandler.MarketOrdersAsync()).Preorders);
        }

        [Fact]
        public async Task CollectAndCancelAListing()
        {
            await StandIn.SignInAdminAsync();
            int sword = await NewItemAsync(120_000, 1, 1);
            var (seller, _) = await FundedUserAsync(0, (sword, 0, 3));
            // Three swords listed at 84,000 each; one is bought below by another player.
            long sellNo = (await ApiHandler.MarketSellAsync(sword, 0, 0, false, 84_000, 3)).ListingNo;
            await FundedUserAsync(84_000);
            Assert.Equal(1, (await ApiHandler.MarketBuyAsync(sword, 0, 0, 84_000, 1, false)).Bought);

            await StandIn.SignInAsync(seller);
            var collected = await ApiHandler.MarketMyCollectListingAsync(sellNo);
            // Collecting pays the one sale, 84,000 before tax and 70,980 after, and the listing
            // stays open with two left.
            Assert.Equal((1L, 70_980L, 84_000L, false), (collected.Count, collected.Silver, collected.SilverBeforeTax, collected.Closed));
            // Cancelling with a count takes back just that many.
            var part = await ApiHandler.MarketMyCancelListingAsync(sellNo, 1);
            Assert.Equal((1L, false), (part.Count, part.Closed));
            Assert.Equal(1, (await ApiHandler.MarketOrdersAsync()).Listings.Single().Left);
            // Without a count the rest is withdrawn and the listing closes.
            Assert.True((await ApiHandler.MarketMyCancelListingAsync(sellNo)).Closed);
            var wallet = await ApiHandler.MarketMyWalletAsync();
            // The wallet holds the 70,980 collected and the two swords taken back; once closed,
            // the listing has nothing to collect.
            Assert.Equal((70_980L, 2L), (wallet.Silver, Count(wallet, sword)));
            Assert.Empty((await ApiHandler.MarketOrdersAsync()).Listings);
            Assert.False((await ApiHandler.MarketMyCollectListingAsync(sellNo)).Success);
        }

        [Fact]
        public async Task ServerShopListedAndBoughtWithinTheWalletAndTheDay()
        {
            await StandIn.SignInAdminAsync();
            int stone = await NewItemAsync(2_500);
            // 1.2 × the 2,500 base gives the 3,000 unit price checked below; at most 10 per
            // purchase and 12 a day.
            var (saved, id) = await ApiHandler.AdminServerShopSaveAsync(new ServerShopItem { MainKey = stone, ItemName = "Stone", MarketMultiplier = 1.2m, MaxPerPurchase = 10, DailyLimit = 12, IsActive = true });
            Assert.True(saved.Success, saved.Message);

            await FundedUserAsync(20_000);
            var row = (await ApiHandler.ServerShopListAsync()).Single(r => r.Id == id);
            Assert.Equal((3_000L, 12L), (row.UnitPrice, row.LeftToday.Value));
            // A price the list showed before it changed, and more than one purchase may take.
            Assert.False((await ApiHandler.ServerShopBuyAsync(id, 5, row.UnitPrice - 1)).Success);
            // 11 is over the 10 allowed per purchase.
            Assert.False((await ApiHandler.ServerShopBuyAsync(id, 11, row.UnitPrice)).Success);
            var buy = await ApiHandler.ServerShopBuyAsync(id, 5, row.UnitPrice);
            Assert.True(buy.Success, buy.Headline);
            // 5 × 3,000 = 15,000 from 20,000 leaves 5,000, and the day's 12 drop to 7.
            Assert.Equal((5L, 15_000L), (buy.OutputCount, buy.SpentSilver));
            var wallet = await ApiHandler.MarketMyWalletAsync();
            Assert.Equal((5_000L, 5L), (wallet.Silver, Count(wallet, stone)));
            Assert.Equal(7, (await ApiHandler.ServerShopListAsync()).Single(r => r.Id == id).LeftToday);

            // Two would cost 6,000, more than the 5,000 left.
            Assert.False((await ApiHandler.ServerShopBuyAsync(id, 2, row.UnitPrice)).Success);
            // Eight is over the 7 left today; neither refusal takes silver.
            Assert.False((await ApiHandler.ServerShopBuyAsync(id, 8, row.UnitPrice)).Success);
            Assert.Equal(5_000, (await ApiHandler.MarketMyWalletAsync()).Silver);
        }

        [Fact]
        public async Task CoinExchangeOpensAtAPriceAndStaffCancelAPlayersOrders()
        {
            await StandIn.SignInAdminAsync();
            await ApiHandler.MarketCreateItemAsync(35, 8, Coin, 0, 1_500_000);
            var (userId, userNo) = await FundedUserAsync(0, (Coin, 0, 10));
            try
            {
                // Before staff open the exchange, coins can't be listed even at the registered
                // price.
                Assert.False((await ApiHandler.MarketSellAsync(Coin, 0, 0, false, 1_500_000, 4)).Success);

                await StandIn.SignInAdminAsync();
                var open = await ApiHandler.MarketSetCoinExchangeAsync(true, 2_000_000);
                // Opening at 2,000,000 gives a band of 150,000 either side, 1,850,000 to
                // 2,150,000.
                Assert.Equal((true, 1_850_000L, 2_150_000L), (open.Enabled, open.Low, open.High));

                await StandIn.SignInAsync(userId);
                // 1,500,000 is under the low edge and refused; 2,000,000 is inside the band.
                Assert.False((await ApiHandler.MarketSellAsync(Coin, 0, 0, false, 1_500_000, 4)).Success);
                Assert.True((await ApiHandler.MarketSellAsync(Coin, 0, 0, false, 2_000_000, 4)).Success);

                await StandIn.SignInAdminAsync();
                var listed = await ApiHandler.MarketCoinExchangeAsync();
                Assert.Equal((4L, 1), (listed.ListedCoins, listed.Listings));
                // Staff cancel every exchange order of this user number; the four listed coins go
                // back, so the wallet again holds ten.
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
            await StandIn.SignInAdminAsync();
            int gloves = await NewItemAsync(80_000, 15, 3), sword = await NewItemAsync(1_500_000, 1, 1);
            var (userId, _) = await FundedUserAsync(0, (gloves, 0, 2), (sword, 0, 1));
            await StandIn.SignInAdminAsync();
            try
            {
                // A rate of 1.5 is refused, and the feature reports not working.
                Assert.False((await ApiHandler.MarketSetSellToServerAsync(true, 1.5m, 0, 0, "")).Working);
                var on = await ApiHandler.MarketSetSellToServerAsync(true, 0.5m, 0, 40_000, "1");
                Assert.True(on.Working);
                Assert.Equal((0.5m, 40_000L, "1"), (on.Rate, on.DailyLimit, on.RefuseCategories));

                // Half the gloves' 80,000 base, untaxed, for one pair within the day's 40,000; the
                // sword's category is refused.
                await StandIn.SignInAsync(userId);
                // Asking 96,000 does not set what the server pays.
                long g = (await ApiHandler.MarketSellAsync(gloves, 0, 0, false, 96_000, 2)).ListingNo;
                long s = (await ApiHandler.MarketSellAsync(sword, 0, 0, false, 1_500_000, 1)).ListingNo;
                var orders = await ApiHandler.MarketOrdersAsync();
                var gl = orders.Listings.Single(l => l.SellNo == g);
                // One pair went to the server and one stays listed, since a second pair would push
                // the day past 40,000.
                Assert.Equal((1L, 1L, 40_000L), (gl.Left, gl.SoldToCollect, gl.SilverToCollect));
                // The sword, main category 1, is in the refused list and stays listed.
                Assert.Equal(1, orders.Listings.Single(l => l.SellNo == s).Left);
                var collected = await ApiHandler.MarketMyCollectListingAsync(g);
                Assert.Equal((40_000L, 40_000L), (collected.Silver, collected.SilverBeforeTax));
                // Both listings are withdrawn so nothing from this test stays on the market.
                await ApiHandler.MarketMyCancelListingAsync(g);
                await ApiHandler.MarketMyCancelListingAsync(s);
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
            await StandIn.SignInAdminAsync();
            int sword = await NewItemAsync(120_000, 1, 1);
            Assert.NotNull(await ApiHandler.MarketCreateItemAsync(1, 1, sword, 10, 1_500_000));
            string wisher = await StandIn.NewSignedInUserAsync();
            // Wish for the sword at 1,400,000 or less.
            Assert.True((await ApiHandler.WishlistUpsertAsync(sword, 1_400_000)).Success);
            Assert.False((await ApiHandler.WishlistUpsertAsync(sword + 1, 0)).Success);
            // No listing has triggered the wish yet.
            Assert.Null((await ApiHandler.WishlistListAsync()).Single().LastTrigger);

            // A listing at or under the max price alerts; one over it doesn't.
            await FundedUserAsync(0, (sword, 0, 1), (sword, 10, 1));
            // +0 at 156,000 is under the max price; +10 at 1,500,000 is over it.
            long cheap = (await ApiHandler.MarketSellAsync(sword, 0, 0, false, 156_000, 1)).ListingNo;
            long dear = (await ApiHandler.MarketSellAsync(sword, 10, 10, false, 1_500_000, 1)).ListingNo;
            // Both listings are withdrawn at once, yet the alert raised by the cheap one stays.
            await ApiHandler.MarketMyCancelListingAsync(cheap);
            await ApiHandler.MarketMyCancelListingAsync(dear);

            await StandIn.SignInAsync(wisher);
            var alert = (await ApiHandler.WishlistAlertsAsync()).Single();
            // The alert records the cheap listing's price and stock, and is unseen.
            Assert.Equal((sword, 156_000L, 1, (DateTime?)null), (alert.MainKey, alert.PricePerOne, alert.StockMatched, alert.SeenAt));
            Assert.NotNull((await ApiHandler.WishlistListAsync()).Single().LastTrigger);
            Assert.True((await ApiHandler.WishlistMarkSeenAsync()).Success);
            // Marking seen stamps SeenAt on the alert.
            Assert.NotNull((await ApiHandler.WishlistAlertsAsync()).Single().SeenAt);

            Assert.True((await ApiHandler.WishlistRemoveAsync(sword)).Success);
            Assert.Empty(await ApiHandler.WishlistListAsync());
            // Removing again fails, as nothing is left to remove.
            Assert.False((await ApiHandler.WishlistRemoveAsync(sword)).Success);
        }

        [Fact]
        public async Task ProposedTradeAcceptedSwapsBothSides()
        {
            // Keys never registered on the market: wallets and trades here work without market
            // entries, and ore is simply the next key number.
            int gloves = StandIn.NewItemKey(), ore = gloves + 1;
            var (to, _) = await FundedUserAsync(0, (ore, 0, 3));
            var (from, _) = await FundedUserAsync(5_000, (gloves, 0, 2));
            var offer = new[] { new TradeItem { MainKey = gloves, Quantity = 2 } };
            var ask = new[] { new TradeItem { MainKey = ore, Quantity = 3 } };
            // from offers 5,000 silver and both pairs of gloves, asking all three ore.
            var made = await ApiHandler.MarketCreateTradeAsync(to, 5_000, 0, "For your ore", offer, ask);
            Assert.True(made.Success, made.Message);

            await StandIn.SignInAsync(to);
            var incoming = (await ApiHandler.MarketIncomingTradesAsync()).Single();
            Assert.Equal((made.TradeId.Value, "Pending", from), (incoming.Id, incoming.Status, incoming.FromUserId));
            Assert.True((await ApiHandler.MarketAcceptTradeAsync(incoming.Id)).Success);
            var mine = await ApiHandler.MarketMyWalletAsync();
            // to now has the 5,000 silver and two gloves, and no ore.
            Assert.Equal((5_000L, 2L, 0L), (mine.Silver, Count(mine, gloves), Count(mine, ore)));

            await StandIn.SignInAsync(from);
            var theirs = await ApiHandler.MarketMyWalletAsync();
            // from is left with only the ore.
            Assert.Equal((0L, 0L, 3L), (theirs.Silver, Count(theirs, gloves), Count(theirs, ore)));
            Assert.Equal("Accepted", (await ApiHandler.MarketOutgoingTradesAsync()).Single().Status);
        }

        [Fact]
        public async Task ProposedTradeRejectedOrCancelledAndWhoMayAnswer()
        {
            int ore = StandIn.NewItemKey();
            var (to, _) = await FundedUserAsync(0);
            var (from, _) = await FundedUserAsync(3_000);
            var ask = new[] { new TradeItem { MainKey = ore, Quantity = 1 } };
            // Two offers, 1,000 and 2,000, together the full 3,000 silver.
            Guid first = (await ApiHandler.MarketCreateTradeAsync(to, 1_000, 0, null, null, ask)).TradeId.Value;
            Guid second = (await ApiHandler.MarketCreateTradeAsync(to, 2_000, 0, null, null, ask)).TradeId.Value;
            // The sender can't accept their own offer.
            Assert.False((await ApiHandler.MarketAcceptTradeAsync(first)).Success);

            await StandIn.SignInAsync(to);
            // The recipient's accept also fails here; their wallet holds none of the ore asked
            // for.
            Assert.False((await ApiHandler.MarketAcceptTradeAsync(first)).Success);
            // Only the sender may cancel.
            Assert.False((await ApiHandler.MarketCancelTradeAsync(second)).Success);
            Assert.True((await ApiHandler.MarketRejectTradeAsync(first)).Success);
            // A rejected trade can no longer be accepted.
            Assert.False((await ApiHandler.MarketAcceptTradeAsync(first)).Success);

            await StandIn.SignInAsync(from);
            Assert.True((await ApiHandler.MarketCancelTradeAsync(second)).Success);
            // A second cancel of the same trade fails.
            Assert.False((await ApiHandler.MarketCancelTradeAsync(second)).Success);
            // Neither offer kept any silver, so the wallet is back to its full 3,000.
            Assert.Equal(3_000, (await ApiHandler.MarketMyWalletAsync()).Silver);
            Assert.Equal(new[] { "Cancelled", "Rejected" }, (await ApiHandler.MarketOutgoingTradesAsync()).Select(t => t.Status).OrderBy(x => x));
        }

        [Fact]
        public async Task LiveTradeFromInviteThroughLockInAndConfirmToCompletion()
        {
            int stone = StandIn.NewItemKey();
            var (b, _) = await FundedUserAsync(0, (stone, 0, 3));
            var (a, _) = await FundedUserAsync(50_000);
            // a invites b, and nothing can be offered until b accepts.
            Guid id = (await ApiHandler.LiveTradeInviteAsync(b)).SessionId.Value;
            Assert.False((await ApiHandler.LiveTradeSetSilverAsync(id, 10_000)).Success);

            await StandIn.SignInAsync(b);
            var invite = (await ApiHandler.LiveTradeInvitesAsync()).Single();
            Assert.Equal((id, "Pending", a), (invite.Id, invite.Status, invite.UserAId));
            Assert.True((await ApiHandler.LiveTradeAcceptAsync(id)).Success);
            Assert.Empty(await ApiHandler.LiveTradeInvitesAsync());
            // b holds three stone, so four is refused.
            Assert.False((await ApiHandler.LiveTradeSetItemAsync(id, stone, 0, 4)).Success);
            Assert.True((await ApiHandler.LiveTradeSetItemAsync(id, stone, 0, 2)).Success);
            // The lock-in carries the revision b saw.
            Assert.True((await ApiHandler.LiveTradeLockInAsync(id, (await ApiHandler.LiveTradeStateAsync(id)).Revision)).Success);

            // A's change voids B's lock, which was on the offer before it; a stale lock-in is refused.
            await StandIn.SignInAsync(a);
            long before = (await ApiHandler.LiveTradeStateAsync(id)).Revision;
            Assert.True((await ApiHandler.LiveTradeSetSilverAsync(id, 10_000)).Success);
            var state = await ApiHandler.LiveTradeStateAsync(id);
            Assert.False(state.LockedB);
            Assert.False((await ApiHandler.LiveTradeLockInAsync(id, before)).Success);
            Assert.True((await ApiHandler.LiveTradeLockInAsync(id, state.Revision)).Success);
            // Confirming needs both sides locked, and only a is.
            Assert.False((await ApiHandler.LiveTradeConfirmAsync(id)).Success);

            await StandIn.SignInAsync(b);
            // b's lock-in at the same revision succeeds, so a's own lock-in left the revision
            // unchanged.
            Assert.True((await ApiHandler.LiveTradeLockInAsync(id, state.Revision)).Success);
            var first = await ApiHandler.LiveTradeConfirmAsync(id);
            // The first confirmation is accepted but doesn't execute; the second one does.
            Assert.True(first.Success && !first.Executed, first.Message);

            await StandIn.SignInAsync(a);
            Assert.True((await ApiHandler.LiveTradeConfirmAsync(id)).Executed);
            Assert.Equal("Completed", (await ApiHandler.LiveTradeStateAsync(id)).Status);
            var wa = await ApiHandler.MarketMyWalletAsync();
            // a paid 10,000 of 50,000 for two stone; b got the 10,000 and kept one of three.
            Assert.Equal((40_000L, 2L), (wa.Silver, Count(wa, stone)));
            await StandIn.SignInAsync(b);
            var wb = await ApiHandler.MarketMyWalletAsync();
            Assert.Equal((10_000L, 1L), (wb.Silver, Count(wb, stone)));
        }

        [Fact]
        public async Task LiveTradeCancelledWhileInvitedOrOpen()
        {
            string unlinked = await StandIn.RegisterAsync();
            var (b, _) = await FundedUserAsync(0);
            var (a, _) = await FundedUserAsync(1_000);
            // A registered user with no game account can't be invited.
            Assert.False((await ApiHandler.LiveTradeInviteAsync(unlinked)).Success);
            Guid invited = (await ApiHandler.LiveTradeInviteAsync(b)).SessionId.Value;
            // Two sessions to b; the first is cancelled while still an invite.
            Guid open = (await ApiHandler.LiveTradeInviteAsync(b)).SessionId.Value;
            Assert.True((await ApiHandler.LiveTradeCancelAsync(invited, "Window closed.")).Success);

            await StandIn.SignInAsync(b);
            Assert.Equal(open, (await ApiHandler.LiveTradeInvitesAsync()).Single().Id);
            // A cancelled invite can't be accepted.
            Assert.False((await ApiHandler.LiveTradeAcceptAsync(invited)).Success);
            Assert.True((await ApiHandler.LiveTradeAcceptAsync(open)).Success);
            // After accepting, b cancels with a reason that a then sees.
            Assert.True((await ApiHandler.LiveTradeCancelAsync(open, "Changed my mind.")).Success);

            await StandIn.SignInAsync(a);
            var state = await ApiHandler.LiveTradeStateAsync(open);
            Assert.Equal(("Cancelled", "Changed my mind."), (state.Status, state.StatusReason));
            // Changes to a cancelled session are refused.
            Assert.False((await ApiHandler.LiveTradeSetSilverAsync(open, 500)).Success);
            // a's own sessions list both, each Cancelled.
            Assert.Equal(new[] { "Cancelled", "Cancelled" }, (await ApiHandler.LiveTradeMineAsync()).Select(s => s.Status));
        }
    }
}
