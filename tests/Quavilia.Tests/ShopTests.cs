/*
 * Checks the Shop window's catalog pricing and a cash purchase against the server, with items put
 * on sale and cash granted through StandIn.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>The Shop window's jobs: the catalog, and a purchase paid from the account's cash.</summary>
    public class ShopTests
    {
        [Fact]
        public async Task CatalogListsWhatIsOnSaleAtItsEffectivePrice()
        {
            // A 25 percent discount on 200 takes off 50, giving an effective price of 150 while
            // Price stays 200.
            var item = await StandIn.PutOnSaleAsync(200, discountPct: 25);
            Assert.Equal(200, item.Price);
            Assert.Equal(150, item.EffectivePrice);

            // An item put on sale as not visible must not come back from the catalog.
            Assert.Null(await StandIn.PutOnSaleAsync(100, visible: false));
        }

        [Fact]
        public async Task BuyingTakesTheCashAndRefusesTooLittle()
        {
            var item = await StandIn.PutOnSaleAsync(300);
            // 400 cash buys one 300 item and leaves 100, too little for a second.
            await StandIn.NewUserWithCashAsync(400);

            var bought = await ApiHandler.PurchaseShopItemAsync(item.Id);
            Assert.True(bought.Success, bought.Message);
            Assert.Equal(100, bought.NewBalance);
            // The newest ledger row comes first. It must be the purchase, shown with the friendly
            // reason and a delta of -300.
            var row = (await ApiHandler.GetLedgerAsync(50)).First();
            Assert.Equal("Shop purchase", CashReasons.Friendly(row.Reason));
            Assert.Equal(-300, row.DeltaSigned);

            // The refused purchase must leave the 100 balance unchanged.
            Assert.False((await ApiHandler.PurchaseShopItemAsync(item.Id)).Success);
            Assert.Equal(100, (await ApiHandler.GetBalanceAsync()).CashBalance);
        }
    }
}
