/*
 * Checks every static string property of the message and compendium text classes. A text fails if
 * it reads like a bare key, or if Translations.Fits rejects it when compared with itself.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using LanleRel.ChestKit.Data;
using LanleRel.TempestRite.Settings;
using Xunit;

namespace TempestRite.Tests
{
    public sealed class TextsTests
    {
        [Theory]
        [InlineData(typeof(Constants.Messages))]
        [InlineData(typeof(Constants.CompendiumTexts))]
        public void EveryTextReadsAsEnglishWithPlaceholdersThatFit(System.Type texts)
        {
            var properties = texts.GetProperties(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(property => property.PropertyType == typeof(string)).ToList();
            // Guards against the reflection query finding nothing, which would otherwise let the
            // loop pass without checking anything.
            Assert.NotEmpty(properties);
            foreach (var property in properties)
            {
                string text = (string)property.GetValue(null)!;
                // A missing text shows its own key, a snake_case word.
                Assert.False(Regex.IsMatch(text, "^[a-z0-9]+(_[a-z0-9]+)+$"), $"{property.Name} shows its key {text}");
                Assert.True(Translations.Fits(text, text), $"{property.Name}: placeholders don't fit in {text}");
            }
        }
    }
}
