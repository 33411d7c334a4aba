namespace Quarador.Town
{
    /// <summary>Row order of the merchant window: cheapest first, equal prices by item code.</summary>
    public static class StarterMerchant
    {
        public static int Compare(int priceA, int priceB, string codeA, string codeB)
        {
            int byPrice = priceA.CompareTo(priceB);
            return byPrice != 0 ? byPrice : string.CompareOrdinal(codeA, codeB);
        }
    }
}
