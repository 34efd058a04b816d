/*
 * Checks coupon pricing against a TestDb database: three coupons are added, then
 * GENERATE_AFTER_COUPAN_VALUE prices amounts with each. A discount is expected only when the
 * current UTC time is inside the coupon's window and the amount reaches its minimum.
 */
using System;
using StructNxLib;
using Xunit;

namespace Bravifen.Tests
{
    public class CoupanNxTests
    {
        /// <summary>
        /// Builds an add request whose validity bounds are written as text in yyyy-MM-dd HH:mm:ss
        /// form.
        /// </summary>
        private static COUPANx_ADD Coupon(string code, PERC_FIXED type, double value, double min, DateTime from, DateTime to)
        {
            return new COUPANx_ADD
            {
                Coupan = new COUPANx_INFO { Coupan = code, Type = type, Value = value, MinAmount = min, dtFrom = from.ToString("yyyy-MM-dd HH:mm:ss"), dtTo = to.ToString("yyyy-MM-dd HH:mm:ss"), CreatedBy = 1 }
            };
        }

        [Fact]
        public void CouponAppliesOnlyInsideItsValidityAndAboveItsMinimum()
        {
            TestDb db = new TestDb();
            var oCoupan = new CoupanNx.CoupanNx(db.Logger, db.DB, "coupan.log");
            DateTime now = DateTime.UtcNow;
            Assert.True(oCoupan.ADD_TRN_COUPAN(Coupon("save10", PERC_FIXED.PERCENT, 10, 50, now.AddDays(-1), now.AddDays(1))).Result);
            Assert.True(oCoupan.ADD_TRN_COUPAN(Coupon("OLD", PERC_FIXED.FIXED, 5, 0, now.AddDays(-3), now.AddDays(-1))).Result);
            Assert.True(oCoupan.ADD_TRN_COUPAN(Coupon("SOON", PERC_FIXED.FIXED, 5, 0, now.AddDays(1), now.AddDays(3))).Result);

            // The coupon was added as save10, so the lookup is expected to ignore case; 10 percent
            // off 200 gives 180.
            COUPANx_VALIDATE_GET ok = oCoupan.GENERATE_AFTER_COUPAN_VALUE(new COUPANx_VALIDATE { Coupan = "SAVE10", Amount = 200 });
            Assert.True(ok.Result);
            Assert.Equal(180, ok.AfterValue, 6);

            // An expired code, a not-yet-valid code, 40 below SAVE10's minimum of 50, and an
            // unknown code; each must refuse and return the amount unchanged.
            foreach (var req in new[] { ("OLD", 100.0), ("SOON", 100.0), ("SAVE10", 40.0), ("NONE", 100.0) })
            {
                COUPANx_VALIDATE_GET refused = oCoupan.GENERATE_AFTER_COUPAN_VALUE(new COUPANx_VALIDATE { Coupan = req.Item1, Amount = req.Item2 });
                Assert.False(refused.Result, req.Item1);
                Assert.Equal(req.Item2, refused.AfterValue, 6);
            }
        }
    }
}
