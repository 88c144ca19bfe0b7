using System.Drawing;
using System.Windows.Forms;
using App;
using Xunit;

public class UiControlTests
{
    [Fact]
    public void SliderClampsCodeValuesWithoutCommitAndCommitsAnAccessibilityEditOnce()
    {
        using (var form = new Form())
        using (var motion = new MotionController(form))
        using (var slider = new Slider2(motion) { Minimum = 2, Maximum = 50, Value = 18, Size = new Size(180, 42) })
        {
            int commits = 0;
            slider.ValueCommitted += (sender, args) => commits++;
            slider.Value = 150;
            slider.CommitValue();
            Assert.Equal(50, slider.Value);
            Assert.Equal(0, commits);
            slider.AccessibilityObject.Value = "14";
            slider.CommitValue();
            slider.CommitValue();
            Assert.Equal(14, slider.Value);
            Assert.Equal(1, commits);
        }
    }

    [Fact]
    public void SpringSettlesExactlyOnItsTarget()
    {
        var spring = new Spring(0, 620, 40) { Target = 100 };
        int frames = 0;
        while (spring.Step(0.016, 0.2)) Assert.True(++frames < 1000);
        Assert.Equal(100, spring.Position);
        Assert.Equal(0, spring.Velocity);
    }

    [Fact]
    public void HoldCountsAfterTwoUnbrokenMinutesAndAReleaseStartsOver()
    {
        var hold = new HoldTimer();
        Assert.False(hold.HasHeldFor(true, 1000));
        Assert.False(hold.HasHeldFor(true, 120999));
        Assert.True(hold.HasHeldFor(true, 121000));
        Assert.False(hold.HasHeldFor(false, 121001));
        Assert.False(hold.HasHeldFor(true, 200000));
        Assert.True(hold.HasHeldFor(true, 320000));
    }

    [Fact]
    public void AnyDropDownOpenFollowsAnOpenList()
    {
        using (var form = new Form { Size = new Size(260, 120) })
        using (var combo = new StyledComboBox { Location = new Point(10, 10), Width = 200 })
        {
            combo.Items.AddRange(new object[] { "a", "b" });
            combo.SelectedIndex = 0;
            form.Controls.Add(combo);
            form.Show();
            Application.DoEvents();
            combo.DroppedDown = true;
            Application.DoEvents();
            Assert.True(StyledComboBox.AnyDropDownOpen);
            combo.DroppedDown = false;
            Application.DoEvents();
            Assert.False(StyledComboBox.AnyDropDownOpen);
        }
    }
}
