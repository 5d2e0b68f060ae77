using Core.Elements;
using Core.Rest;
using Core.SimpleViews.Picking.Views;
using System;

namespace Core.Classes;

/// <summary>
/// Formats quantity badges and sets their left inset, which shrinks as the number gets wider.
/// </summary>
public static class QuantityLabelUtility
{
    /// <summary>
    /// The thickness adjustment can be corrected by adjusting the contents in this function.
    /// </summary>
    /// <param name="QtyLabel">The label to adjust (label in the picking view model)</param>
    /// <param name="qty">The qty that a quantity label is being adjusted for.</param>
    /// <returns>The value that needs to be translated.</returns>
    public static string QtyLabelAdjustment(ItemCardLabel QtyLabel, double qty)
    {
        /// <summary>
        /// 
        /// In this function the qty that is being used will have to be peicewise translated.
        /// 
        /// qty is divided by 1e0, 1e1, ..., and iterated through until it meets a defined min and max of qty that needs to be adjusted for.
        /// Then a string will be returned, possibly "Qty + Plus Contents" for example "12K+" will be returned and then will be presented on the QtyLabel.
        /// Returning a string that will displayed on the screen ends this function.
        /// 
        /// 
        /// The thickness can be adjusted prior to the string being returned.
        /// </summary>

        string[] divisionsArray = {
                "1e0", "1e1", "1e2", "1e3", "1e4", "1e5", "1e6", "1e7", "1e8", "1e9", "1e10",
                "1e11", "1e12", "1e13", "1e14", "1e15", "1e16", "1e17"
        };

        int dynamicDivisionsArrayIterationCounter;
        double currentDivisionInDivisionsArray = -1;
        // Divisors run 1, 10, 100, 1000 and up. The loop stops one short of the array, so the 1e17
        // entry is never used.
        for (dynamicDivisionsArrayIterationCounter = 0; dynamicDivisionsArrayIterationCounter < divisionsArray.Length - 1; dynamicDivisionsArrayIterationCounter++)
        {
            // If the first parse fails, the divisor stays -1 and the guards skip that pass. A
            // later failure keeps the previous divisor.
            try { currentDivisionInDivisionsArray = double.Parse(divisionsArray[dynamicDivisionsArrayIterationCounter]); } catch (Exception) { }

            double divide = (qty / currentDivisionInDivisionsArray);

            // The first three passes return the number unchanged for any qty from 0 to under 1000,
            // for example 7, 42.5 or 999.
            if (currentDivisionInDivisionsArray != -1 && dynamicDivisionsArrayIterationCounter < 3)
            {
                if (divide < 10 && divide >= 0)
                {
                    SetThicknessOfQtyLabelUnderTenThousandBeforeComplete(QtyLabel, qty);

                    return qty.ToString();
                }
            }
            else if (currentDivisionInDivisionsArray != -1 && currentDivisionInDivisionsArray > 2)
            {
                // From 1000 upward, the first divisor that gives a quotient from 1 to under 1000
                // ends the search, and the prefix is qty in thousands. For example, 12,345 / 1000
                // = 12.345 gives "12K+".
                if ((divide < 1000 && divide >= 1))
                {
                    QtyLabel.Margin = new Microsoft.Maui.Thickness(10, 0, 0, 0);
                    return Math.Truncate(qty / 1000) + "K+";
                }
            }
        }

        // Reached for negative qty, NaN, and values of 1e19 or more, which no divisor brings under
        // 1000.
        return "-"; //Default
    }

    /// <summary>
    /// Under 10 (negatives included) gets 35, 10 to 99 gets 30, and anything from 100 up gets 20.
    /// </summary>
    public static void SetThicknessOfQtyLabelUnderTenThousandBeforeComplete(ItemCardLabel QtyLabel, double value)
    {
        if (value < 10)
        {
            QtyLabel.Margin = new Microsoft.Maui.Thickness(35, 0, 0, 0);
        }
        else if (value >= 10 && value < 100)
        {
            QtyLabel.Margin = new Microsoft.Maui.Thickness(30, 0, 0, 0);
        }
        else if (value >= 100 && value < 1000)
        {
            QtyLabel.Margin = new Microsoft.Maui.Thickness(20, 0, 0, 0);
        }
        else
        {
            QtyLabel.Margin = new Microsoft.Maui.Thickness(20, 0, 0, 0);
        }
    }
    /// <summary>
    /// Each range's lower bound comes from the branch above failing: 10–99, 100–999, 1000–99,999,
    /// then 100,000–999,999. A qty at or past the next size nudges the inset a few units further
    /// left. A pickQty under 10 or from 1,000,000 up falls to the last branch, which sizes by qty
    /// instead.
    /// </summary>
    public static void AdjustQtyLabelAfterPicking(ItemCardLabel QtyLabel, double pickQty, double qty)
    {
        if (pickQty < 100 && pickQty >= 10)
        {
            QtyLabel.Margin = new Microsoft.Maui.Thickness(20, 0, 0, 0);
            if (qty >= 100)
            {
                QtyLabel.Margin = new Microsoft.Maui.Thickness(18, 0, 0, 0);
            }
        }
        else if (pickQty < 1000 && pickQty >= 10)
        {
            QtyLabel.Margin = new Microsoft.Maui.Thickness(10, 0, 0, 0);
            if (qty >= 1000)
            {
                QtyLabel.Margin = new Microsoft.Maui.Thickness(8, 0, 0, 0);
            }
        }
        else if (pickQty < 100000 && pickQty >= 10)
        {
            QtyLabel.Margin = new Microsoft.Maui.Thickness(0, 0, 0, 0);
            if (qty >= 100000)
            {
                QtyLabel.Margin = new Microsoft.Maui.Thickness(-5, 0, 0, 0);
            }
        }
        else if (pickQty < 1000000 && pickQty >= 10)
        {
            QtyLabel.Margin = new Microsoft.Maui.Thickness(-10, 0, 0, 0);
        }
        else
        {
            SetThicknessOfQtyLabelUnderTenThousandBeforeComplete(QtyLabel, qty);
        }
    }

    /// <summary>
    /// This function is used to check how many times an Item Id appears in in the Pick current items in the Pick CO or Pick TO Page's Item List
    /// 
    /// This is used in (Specifially currently to handle this)
    /// 
    /// => Checking how many times on picking page to complete this pick (If this exact item appears more than once in this picking list)
    /// If this exact item appears more than once in the picking list
    /// This is used to check, and if it does then it shouldn't ignore the completed code
    /// 
    /// With in <paramref name="customerOrderItemAllocation"/> or <paramref name="transferOrderItemAllocation"/>, but not both.
    /// 
    /// </summary>
    /// <remarks>
    /// Must pick one or the other most current example you passed into this function will be in (parameter name: customerOrderItemAllocation), but also there is a transferItemAlloaction that is passed to this function.
    /// </remarks>
    /// <value>
    /// If the item with the specific item id appers only one time in the Pick CO or Pick TO's picking list. Return the count, cause that value will then be 1 and checked. If the CO or TO item appears twice, 2 will be checked, and one can be set invisible.
    /// </value>
    /// <returns><c>countOfItem</c> int count of how many times of that item appear on the Pick CO or TO page's picking list</returns>
    public static int CheckIfItemHasOneLocation(CustomerOrderItemAllocation customerOrderItemAllocation = null, TransferOrderItemAllocation transferOrderItemAllocation = null)
    {
        // Counts rows in the static picking list with the same IMasterId. The customer order wins
        // when both are given, and with neither the count is 0. The passed item counts itself if
        // it is in the list, so 1 means it is the only row.
        int countOfItem = 0;
        if (customerOrderItemAllocation != null)
        {
            var items = PickCOPage.CustomerOrderItemList._Items;
            foreach (CustomerOrderItemAllocation item in items)
            {
                if (item.ItemMaster.IMasterId == customerOrderItemAllocation.ItemMaster.IMasterId)
                {
                    countOfItem++;
                }
            }
        }
        else if (transferOrderItemAllocation != null)
        {
            var items = PickTOPage.TransferOrderItemList._Items;
            foreach (TransferOrderItemAllocation item in items)
            {
                if (item.ItemMaster.IMasterId == transferOrderItemAllocation.ItemMaster.IMasterId)
                {
                    countOfItem++;
                }
            }
        }
        return countOfItem;
    }
}
