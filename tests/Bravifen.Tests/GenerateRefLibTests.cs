/*
 * Checks two GenerateRefLib behaviours on a fresh TestDb: text encrypted by one instance decrypts
 * with a second instance on the same database and log name, and generated referral codes keep the
 * configured length without repeating.
 */
using System.Collections.Generic;
using StructNxLib;
using Xunit;

namespace Bravifen.Tests
{
    public class GenerateRefLibTests
    {
        [Fact]
        public void DecryptReadsBackWhatEncryptWroteAfterARestart()
        {
            TestDb db = new TestDb();
            var oWriter = new GenerateRefLib.GenerateRefLib(db.Logger, db.DB, "ref.log");
            string cipher = oWriter.Encrypt("merchant-secret^QUITO");
            Assert.NotEqual("merchant-secret^QUITO", cipher);

            var oReader = new GenerateRefLib.GenerateRefLib(db.Logger, db.DB, "ref.log");
            Assert.Equal("merchant-secret^QUITO", oReader.Decrypt(cipher));
            Assert.Equal("", oReader.Decrypt(""));
            // The test expects a cipher with its last four characters replaced, like an empty one,
            // to decrypt to an empty string.
            Assert.Equal("", oReader.Decrypt(cipher.Substring(0, cipher.Length - 4) + "AAAA"));
        }

        [Fact]
        public void ReferCodesHaveTheUserLengthAndNeverRepeat()
        {
            TestDb db = new TestDb();
            var oRef = new GenerateRefLib.GenerateRefLib(db.Logger, db.DB, "ref.log");
            // Len = 4 sets the length checked below; HashSet.Add returns false on a repeat, which
            // fails the test within 300 draws.
            oRef.INITIAL_REFER(new GENERATE_REF_CFG { oType = REF_TYPE.USER, oStatus = ENABLE_DISABLE.ENABLED, Len = 4 });
            HashSet<string> seen = new HashSet<string>();
            for (int i = 0; i < 300; i++)
            {
                string code = oRef.GET_REF_ALPHA_NUMERIC_SHORT();
                Assert.Equal(4, code.Length);
                Assert.True(seen.Add(code));
            }
        }
    }
}
