/*
 * Tests the numbering of rooms by their order along a straight path, with a prefix and a seed made
 * of digits or of letters. Also tests the letter counting that the seed uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using TorsaNix.Commands;
using Xunit;
using static TorsaNix.Tests.RevitTestModel;

namespace TorsaNix.Tests
{
    public class RoomNumberingTests
    {
        private readonly Document _doc = new Document();
        private readonly Line _path = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(100, 0, 0));
        private readonly Room[] _rooms;

        public RoomNumberingTests()
        {
            // Listed out of order; along the path they lie at x = 10, 50, 80.
            _rooms = Add(_doc, () => new[] { new Room(_doc, new XYZ(50, 5, 0), "1"), new Room(_doc, new XYZ(80, -7, 0), "2"), new Room(_doc, new XYZ(10, 3, 0), "3") });
        }

        /// <summary>
        /// The numbers are read back in the rooms' listed order, not in their order along the path.
        /// </summary>
        private string[] Number(string prefix, string seed, bool reverse)
        {
            var failed = new List<string>();
            Assert.Equal(3, CmdAutoNumberRoomsBySpline.NumberRoomsAlongCurve(_path, _rooms, prefix, seed, reverse, failed));
            Assert.Empty(failed);
            return _rooms.Select(r => r.Number).ToArray();
        }

        [Fact]
        public void Numbers_rooms_in_order_along_the_curve_keeping_the_seed_width()
        {
            // Forward, the room at x = 10 takes the seed, R-007, then x = 50 gets R-008 and x = 80
            // gets R-009; the three digits are kept.
            Assert.Equal(new[] { "R-008", "R-009", "R-007" }, Number("R-", "007", false));
        }

        [Fact]
        public void Reverse_numbers_from_the_end_of_the_curve_with_lower_case_letters()
        {
            // Reverse starts at x = 100: x = 80 takes y, x = 50 takes z and x = 10 takes aa, in
            // lower case like the seed.
            Assert.Equal(new[] { "z", "y", "aa" }, Number("", "y", true));
        }

        [Fact]
        public void A_seed_of_digits_and_letters_is_refused_before_any_change()
        {
            // The mixed seed throws before any room is renumbered, so every room keeps its first
            // number.
            Assert.Throws<ArgumentException>(() => CmdAutoNumberRoomsBySpline.NumberRoomsAlongCurve(_path, _rooms, "", "1A", false, new List<string>()));
            Assert.Equal(new[] { "1", "2", "3" }, _rooms.Select(r => r.Number));
        }

        [Fact]
        public void Seed_letters_count_across_Z_to_AA_and_back()
        {
            Assert.Equal(26, CmdNumberGrids.LettersToInt("z"));
            Assert.Equal(27, CmdNumberGrids.LettersToInt("AA"));
            Assert.Equal("Z", CmdNumberGrids.IntToLetters(26));
            Assert.Equal("AA", CmdNumberGrids.IntToLetters(27));
            Assert.True(CmdNumberGrids.IsLowerCase("aa"));
            Assert.False(CmdNumberGrids.IsLowerCase("Ab"));
        }
    }
}
