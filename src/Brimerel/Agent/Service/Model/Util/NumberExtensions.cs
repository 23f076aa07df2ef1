namespace Brimerel.Agent.Service.Model.Util
{
    public static class NumberExtensions
    {
        /// <summary>The English ordinal of the number: 1st, 2nd, 3rd, 4th, 11th, 12th, 13th, 21st ...</summary>
        public static string ToOrdinal(this int number)
        {
            var lastTwo = System.Math.Abs(number % 100);
            if (lastTwo >= 11 && lastTwo <= 13)
                return number + "th";

            switch (System.Math.Abs(number % 10))
            {
                case 1:
                    return number + "st";
                case 2:
                    return number + "nd";
                case 3:
                    return number + "rd";
                default:
                    return number + "th";
            }
        }
    }
}
