/// <summary>
/// Relic effects that conserve energy at end of turn expose their parameters through
/// ConserveParamaters, which only its two factories create: a flat amount with Amount set, or All
/// with Amount left null.
/// </summary>
public interface IConserveEnergyEndOfTurnRelicEffect : IRelicEffect
{
    ConserveParamaters GetConserveParameters();

    enum ConserveMode
    {
        Unspecified,
        FlatAmount,
        All,
    }
    
    public sealed class ConserveParamaters
    {
        public ConserveMode Mode { get; private set; }
        public int? Amount { get; private set; }

        private ConserveParamaters()
        {
        }

        public static ConserveParamaters CreateFlatAmount(int amount)
        {
            return new ConserveParamaters
            {
                Mode = ConserveMode.FlatAmount,
                Amount = amount
            };
        }

        public static ConserveParamaters CreateAll()
        {
            return new ConserveParamaters
            {
                Mode = ConserveMode.All
            };
        }
    }
}
