using Xunit;

namespace BooruNav.Tests;

/// <summary>The program's start: splash steps to the main grid (J1).</summary>
public class StartTests
{
	[Fact]
	public void FirstStartEndsInTheFilledMainGrid()
	{
		using var device = new Device();
		var screen = device.StartToMain();
		Assert.Contains("screen: MainActivity", screen);
		Assert.Contains("main_action_set_tags", screen);
		Assert.Contains("main_tv_paginator_status", screen);
	}
}
