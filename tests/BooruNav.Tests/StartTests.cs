using Xunit;

namespace BooruNav.Tests;

/// <summary>The program's start: splash steps to the main grid.</summary>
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
		// The title is the default profile's name; the drawer is there, closed.
		Assert.Contains("main_tb Toolbar \"Safebooru\"", screen);
		Assert.Contains("main_navigation_view NavigationView [closed drawer]", screen);
	}

	[Fact]
	public void FailedConnectionShowsRetryThatGoesOnOnceTheBackendIsUp()
	{
		// A shared server that this run did not start is not ours to stop.
		if (!Servers.TryStop()) return;
		try
		{
			using var device = new Device(startServers: false);
			var screen = device.WaitFor("Failed to connect to the internet");
			Assert.Contains("btnPromptAction1 Button \"Retry\"", screen);
			Assert.DoesNotContain("btnPromptAction2", screen);
			Servers.EnsureUp();
			device.Do("tap btnPromptAction1");
			Assert.Contains("screen: MainActivity", device.StartToMain());
		}
		finally { Servers.EnsureUp(); }
	}

	[Fact]
	public void IgnoringThePermissionPromptGoesOnToTheGrid()
	{
		using var device = new Device();
		device.WaitFor("btnPromptAction1 Button \"Ignore\"");
		Assert.DoesNotContain("permission:", device.Do("tap btnPromptAction1"));
		device.WaitFor("ThreadSafeImageView img=bitmap");
	}

	[Fact]
	public void SecondStartAsksToRestoreOrStartAnewAndRemembersTheChoice()
	{
		string folder;
		using (var first = new Device())
		{
			first.StartToMain();
			first.WaitFor("#3 FrameLayout");
			first.Do("item main_rv 3");
			first.WaitFor("stack: MainActivity > PostActivity");
			// The grid's engine saves its posts at a checkpoint some seconds after it starts.
			first.Do("wait 8");
			folder = first.Folder;
		}
		using (var restoring = new Device(folder))
		{
			Assert.Contains("should it attempt to restore or start anew?", restoring.WaitFor("Remember my choice"));
			restoring.Do("tap btnPromptAction1");
			// The post that was open, on the grid's restored posts.
			Assert.Contains("PostFlipViewer page=3 of", restoring.WaitFor("screen: PostActivity [up]  (stack: MainActivity > PostActivity)"));
		}
		using (var anew = new Device(folder))
		{
			anew.WaitFor("Remember my choice");
			anew.Do("check cbPromptOption1");
			anew.Do("tap btnPromptAction2");
			Assert.Contains("(stack: MainActivity)", anew.WaitFor("ThreadSafeImageView img=bitmap"));
			anew.Do("wait 3");
		}
		// The remembered choice starts anew without asking.
		using var remembered = new Device(folder);
		Assert.Contains("(stack: MainActivity)", remembered.WaitFor("ThreadSafeImageView img=bitmap"));
	}
}
