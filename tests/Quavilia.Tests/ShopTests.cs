using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;
using static Quavilia.Libs.Newton;

namespace Quavilia.Tests
{
    /// <summary>The Shop window's jobs: the catalog, and a purchase paid from the account's cash.</summary>
    public class ShopTests
    {
        /// <summary>Puts an item on sale as the seeded admin and gives back its catalog entry.</summary>
        private static async Task<ShopItem> PutOnSaleAsync(int price, int discountPct = 0, bool visible = true)
        {
            string name = "Item " + Guid.NewGuid().ToString("N").Substring(0, 8);
            await StandIn.SignInAdminAsync();
            Assert.True((await ApiHandler.AdminUpsertCategoryAsync(null, "Cat " + name, 0, true)).Success);
            int category = (await ApiHandler.AdminListCategoriesAsync()).Single(c => c.Name == "Cat " + name).Id;
            var saved = await ApiHandler.AdminUpsertShopItemAsync(new AdminShopItem
            {
                CategoryId = category, Name = name, GameItemId = 1001, QuantityPerPurchase = 1, Price = price, DiscountPct = discountPct, IsVisible = visible,
            });
            Assert.True(saved.Success, saved.Message);
            return (await ApiHandler.GetShopCatalogAsync()).Items.FirstOrDefault(i => i.Name == name);
        }

        [Fact]
        public async Task CatalogListsWhatIsOnSaleAtItsEffectivePrice()
        {
            var item = await PutOnSaleAsync(200, discountPct: 25);
            Assert.Equal(200, item.Price);
            Assert.Equal(150, item.EffectivePrice);

            Assert.Null(await PutOnSaleAsync(100, visible: false));
        }

        [Fact]
        public async Task BuyingTakesTheCashAndRefusesTooLittle()
        {
            var item = await PutOnSaleAsync(300);
            await StandIn.NewUserWithCashAsync(400);

            var bought = await ApiHandler.PurchaseShopItemAsync(item.Id);
            Assert.True(bought.Success, bought.Message);
            Assert.Equal(100, bought.NewBalance);
            var row = (await ApiHandler.GetLedgerAsync(50)).First();
            Assert.Equal("Shop purchase", CashReasons.Friendly(row.Reason));
            Assert.Equal(-300, row.DeltaSigned);

            Assert.False((await ApiHandler.PurchaseShopItemAsync(item.Id)).Success);
            Assert.Equal(100, (await ApiHandler.GetBalanceAsync()).CashBalance);
        }
    }
}
