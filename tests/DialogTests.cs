namespace NoelSkin.Tests;

public class DialogTests {
	[Fact]
	public void DialogNamesTheSkinAndThePlayer() {
		Host.Level("Beltafen_Noel");
		Assert.Equal("{portrait madeline}I cut my ribbon. Noel... and Badeline.", Dialog.Get("CH6_REFLECT_AFTER"));
		Assert.Equal("Noel reached the summit with Theo.", Dialog.Get("CH1_END"));
		// French has no names and no player name of its own: English's serve.
		Assert.Equal("Noel et Noel ont atteint le sommet.", Dialog.Get("CH1_END", Dialog.Languages["french"]));
		SaveData.Instance.Name = "Maddy";
		try {
			Assert.Equal("{savedata Name} reached the summit with Theo.", Dialog.Get("CH1_END"));
		} finally {
			SaveData.Instance.Name = "Madeline";
		}

		Host.Wear(null);
		Assert.Equal("Madeline", Dialog.Get("MADELINE"));
	}

	[Fact]
	public void CleanNamesAreTheSkinsUnlessTheGamesAlreadyMatch() {
		Host.Level("Beltafen_Noel_Friends_Alice");
		Assert.Equal(("Noel", "Alice", "Theo"), (Dialog.Clean("MADELINE"), Dialog.Clean("BADELINE"), Dialog.Clean("THEO")));
	}

	[Fact]
	public void TheSkinsFileSelectPortraitFills200Pixels() {
		var slot = new OuiFileSelectSlot();
		slot.Setup();
		Assert.Equal(("Beltafen/Noel/file00", new Vector2(.8f, .8f)), (slot.Portrait!.Texture.AtlasPath, slot.Portrait.Scale));
		SpriteBank bank = GFX.PortraitsSpriteBank;
		GFX.PortraitsSpriteBank = new SpriteBank(GFX.Portraits, "Graphics/Portraits.xml");
		try {
			slot.Setup();
			Assert.Equal(("madeline/file00", Vector2.One), (slot.Portrait!.Texture.AtlasPath, slot.Portrait.Scale));
		} finally {
			GFX.PortraitsSpriteBank = bank;
		}
	}
}
