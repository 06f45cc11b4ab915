// The module's hooks are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoelSkin.Tests;

public class LoadTests {
	[Fact]
	public void UnloadTakesTheHooksOffAndPutsTheParticleColoursBack() {
		Host.Level(null).Update();
		Color own = Player.P_Split.Color;
		Level level = Host.Level("Beltafen_Noel_Friends");
		level.Update();
		Assert.NotEqual(own, Player.P_Split.Color);
		Host.Module.Unload();
		try {
			Assert.Equal(own, Player.P_Split.Color);
			level.Update();
			Assert.Equal(own, Player.P_Split.Color);
		} finally {
			Host.Module.Load();
		}
	}
}
