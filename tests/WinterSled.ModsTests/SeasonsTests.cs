using System;
using Xunit;

public class SeasonsTests : Host
{
    public SeasonsTests() : base(typeof(Seasons.Seasons), typeof(Seasonality.SeasonalityPlugin), typeof(DraftAnimals.DraftAnimalsPlugin)) { }
}
