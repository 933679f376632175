/*
 * Chat bodies are trimmed at both ends and kept up to 750 characters. Empty, null or longer
 * bodies, and bodies with a bell character, come back as null.
 */
using Valberex.Application.Chat;

namespace Valberex.Tests.Application;

public class ChatRulesTests
{
    [Fact]
    public void Chat_body_is_trimmed_and_refused_when_empty_too_long_or_holding_control_characters()
    {
        Assert.Equal("cześć\n\tEOS", ChatRules.CleanBody("  cześć\n\tEOS \n"));
        Assert.Equal(750, ChatRules.CleanBody(new string('a', 750))!.Length);
        Assert.All(new[] { null, " \n ", new string('a', 751), "dzwonek\a" }, body => Assert.Null(ChatRules.CleanBody(body)));
    }
}
