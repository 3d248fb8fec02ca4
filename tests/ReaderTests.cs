/*
 * Checks that Reader.FromCorner finds the level on corners built by Hud: the cell as placed in the
 * game picture at scale 1 reads back 275 and 45, a cell scaled by 1.5 and moved is still found,
 * and a cell without its marker gives 0.
 */
using Xunit;

public class ReaderTests
{
    [Theory]
    [InlineData(275)]
    [InlineData(45)]
    public void ReadsTheCellAtItsUsualPlace(int level)
    {
        using (var cell = Hud.Cell(level))
        using (var corner = Hud.Corner(cell, 1, 0, 82 - 41))
            Assert.Equal(level, Reader.FromCorner(corner));
    }

    [Fact]
    public void LocatesAScaledCellAwayFromItsUsualPlace()
    {
        using (var cell = Hud.Cell(210))
        using (var corner = Hud.Corner(cell, 1.5, 12, 20))
            Assert.Equal(210, Reader.FromCorner(corner));
    }

    [Fact]
    public void GivesZeroWithoutTheLevelMarker()
    {
        using (var cell = Hud.Cell(275, false))
        using (var corner = Hud.Corner(cell, 1, 0, 82 - 41))
            Assert.Equal(0, Reader.FromCorner(corner));
    }
}
