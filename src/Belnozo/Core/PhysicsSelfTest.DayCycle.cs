using System;
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core
{
	public static partial class PhysicsSelfTest
	{
		public static int RunDayCycleChecks()
		{
			int failures = 0;

			failures += Check("the sun rises in the east, peaks overhead at noon and sets in the west", () =>
			{
				DayCycle day = new DayCycle(0.35f);

				// Time runs 0 to 1 over a day: 0.25 is sunrise, 0.5 noon, 0.75 sunset and 0
				// midnight, which is what these four checks rely on.
				day.SetTime(0.25f);
				if (!Near(day.SunHeight, 0f, 1e-3f) || day.SunDirection.X < 0.5f) return false;

				day.SetTime(0.5f);
				if (!Near(day.SunHeight, 1f, 1e-3f) || day.SunDirection.Y < 0.9f) return false;

				day.SetTime(0.75f);
				if (!Near(day.SunHeight, 0f, 1e-3f) || day.SunDirection.X > -0.5f) return false;

				day.SetTime(0f);
				return Near(day.SunHeight, -1f, 1e-3f) && day.SunDirection.Y < -0.9f;
			});

			failures += Check("the clock wraps rather than running off the end of the day", () =>
			{
				DayCycle day = new DayCycle(0.9f);

				// 30 units of a 100-unit day is 0.3 of a day, so 0.9 + 0.3 wraps to 0.2.
				day.Advance(30f, 100f);
				if (!Near(day.TimeOfDay, 0.2f, 1e-4f)) return false;

				day.SetTime(0.05f);
				// Negative advance must wrap backwards: 0.05 - 0.1 gives 0.95, not a negative
				// time.
				day.Advance(-10f, 100f);
				return Near(day.TimeOfDay, 0.95f, 1e-4f);
			});

			failures += Check("night is clearly darker than day, but the moon still models the world", () =>
			{
				DayCycle day = new DayCycle(0.35f);

				day.SetTime(0.5f);
				float noonTotal = (day.LightColour + day.AmbientSky).Length();
				float noonLit = day.LightColour.Length();

				day.SetTime(0f);
				float middleOfNightTotal = (day.LightColour + day.AmbientSky).Length();
				float middleOfNightLit = day.LightColour.Length();

				if (day.IsDay) return false;
				// Night must be under 60% of noon's total light, yet the moonlight test below
				// keeps it above black.
				if (middleOfNightTotal >= noonTotal * 0.6f) return false; // dark, not black
				return middleOfNightLit > 0.15f && middleOfNightLit < noonLit;
			});

			failures += Check("the light never goes out: something always models the scene", () =>
			{
				DayCycle day = new DayCycle(0.35f);

				for (int step = 0; step <= 96; step++)
				{
					day.SetTime(step / 96f);
					Vector3 ambient = day.AmbientColour;
					// Every channel of ambient must stay above 0.02 at all 97 samples, the last of
					// which repeats midnight at time 1.
					if (ambient.X <= 0.02f || ambient.Y <= 0.02f || ambient.Z <= 0.02f) return false;
					if ((ambient + day.LightColour).Length() <= 0.1f) return false;
				}

				return true;
			});

			failures += Check("dawn and dusk are warm, and mirror each other", () =>
			{
				DayCycle day = new DayCycle(0.35f);

				day.SetTime(0.25f);
				Vector3 dawnSky = day.SkyColour;
				Vector3 dawnLight = day.LightColour;

				day.SetTime(0.75f);
				Vector3 duskSky = day.SkyColour;

				day.SetTime(0.5f);
				Vector3 noonSky = day.SkyColour;

				if (dawnSky.X <= dawnSky.Z || noonSky.Z <= noonSky.X) return false;
				if (dawnLight.X <= dawnLight.Z) return false;

				return Near(dawnSky.X, duskSky.X, 1e-3f) && Near(dawnSky.Y, duskSky.Y, 1e-3f) &&
					Near(dawnSky.Z, duskSky.Z, 1e-3f);
			});

			failures += Check("the sky is brightest at midday and darkest at midnight", () =>
			{
				DayCycle day = new DayCycle(0.35f);

				day.SetTime(0.5f);
				float noon = day.SkyColour.Length();

				day.SetTime(0.25f);
				float sunrise = day.SkyColour.Length();

				day.SetTime(0f);
				float middleOfNight = day.SkyColour.Length();

				return noon > sunrise && sunrise > middleOfNight && middleOfNight > 0f;
			});

			failures += Check("the clock face reads as a 24-hour time", () =>
			{
				DayCycle day = new DayCycle(0.35f);

				day.SetTime(0.5f);
				(int hour, int minute) = day.ClockTime;
				// FlaxBlockSize is 12, so this is the noon hour of a 24-hour clock.
				if (hour != FlaxBlockSize || minute != 0) return false;

				day.SetTime(0f);
				(hour, minute) = day.ClockTime;
				if (hour != 0 || minute != 0) return false;

				day.SetTime(0.75f);
				(hour, minute) = day.ClockTime;
				return hour == 18 && minute == 0;
			});

			failures += Check("the shadow projection puts the lit region inside clip space, near the light first", () =>
			{
				DayCycle day = new DayCycle(0.35f);
				// With sunrise at 0.25 and noon at 0.5, time 0.35 is a little over a third of the
				// way up.
				day.SetTime(0.35f); // just past dawn, the sun low in the east

				(Matrix4x4 lightProjection, Vector3 frustumCentre) = ShadowMap.Build(
					new Vector3(-58, 105, 488), day.LightDirection, 84f, 2048);

				// The sun is above the horizon, so the player and the blocks under them throw shadows,
				// and therefore sit in the part of the map that was actually rendered.
				if (!InsideClip(ShadowMap.ToNdc(lightProjection, frustumCentre))) return false;

				// And not only at the centre, but all the way round the sphere that surrounds it.
				for (int step = 0; step < 64; step++)
				{
					float longitude = step / 64f * MathF.PI * 2f;
					// Latitude cycles through seven bands, (step % 7 - 3) / 3 * 1.2, from -1.2 to
					// +1.2 radians, so the 64 samples cover poles and equator rather than one
					// ring.
					float latitude = (step % 7 - 3) / 3f * 1.2f;
					Vector3 direction = Vector3.Normalize(new Vector3(
						MathF.Cos(longitude) * MathF.Cos(latitude), MathF.Sin(latitude),
						MathF.Sin(longitude) * MathF.Cos(latitude)));

					// Points at 98% of the radius stay just inside the sphere, so rounding at its
					// very edge cannot fail the check.
					Vector3 cornerOfSphere = frustumCentre + direction * 84f * 0.98f;
					if (!InsideClip(ShadowMap.ToNdc(lightProjection, cornerOfSphere))) return false;
				}

				// Light travels towards the ground, so along the light is depth, and the end the light
				// comes from is the near plane.
				Vector3 lightEnd = frustumCentre + day.LightDirection * 84f * 0.5f;
				// Depth must grow from the light towards the ground; if the light end had the
				// larger NDC Z, the near and far planes would be the wrong way round.
				Vector3 groundEnd = frustumCentre - day.LightDirection * 84f * 0.5f;
				if (ShadowMap.ToNdc(lightProjection, lightEnd).Z >= ShadowMap.ToNdc(lightProjection, groundEnd).Z)
				{
					return false;
				}

				// A point four radii away must fall outside clip space, so the projection actually
				// bounds the lit region rather than covering everything.
				return !InsideClip(ShadowMap.ToNdc(lightProjection,
					frustumCentre + new Vector3(336f, 0f, 0f)));
			});

			failures += Check("the shadow box snaps to whole texels, so its edges do not crawl as the player walks", () =>
			{
				Vector3 direction = Vector3.Normalize(new Vector3(0.6f, 0.7f, 0.35f)); // a morning sun
				// One texel of the shadow map in world units: the box spans twice the 84-unit
				// radius across 2048 texels, so 168 / 2048 ≈ 0.082.
				float texel = (84f * 2f) / 2048;

				Vector3 centre = ShadowMap.Build(new Vector3(100, 60, 100), direction, 84f, 2048).Item2;
				Vector3 centreHalfATexelOn = ShadowMap.Build(new Vector3(100 + texel * 0.2f, 60, 100),
					direction, 84f, 2048).Item2;

				// A fifth of a texel of movement has not moved what the frustum covers, so the gradient
				// across each texel, and so the shadow factor from one frame to the next, is unchanged.
				if (centre != centreHalfATexelOn) return false;

				// Four whole texels have, and the frustum follows them exactly.
				Vector3 oneEigthBlockOn = ShadowMap.Build(new Vector3(100 + texel * 4f, 60, 100),
					direction, 84f, 2048).Item2;

				// Four whole texels of movement must change the centre, and its X must land on a
				// whole-texel boundary, within 1e-4.
				return oneEigthBlockOn != centre
					&& Near(MathF.IEEERemainder(oneEigthBlockOn.X, texel), 0f, 1e-4f);
			});

			Console.WriteLine(failures == 0 ? "All day cycle checks passed." : $"{failures} day cycle check(s) FAILED.");
			return failures;
		}

		/// <summary>
		/// Returns null if the starter weapon is not both in the first hotbar slot and in the main
		/// hand.
		/// </summary>
		private static Player AfterTheTitleScreen()
		{
			Player player = new Player();
			player.TakeStarterWeapon(Weapon("vista-starter", 6f));

			if (player.Hotbar[0]?.Id != "vista-starter")
			{
				return null;
			}

			// And it is in hand, not merely sitting in a slot.
			if (player.Equipment.MainHand?.Id != "vista-starter")
			{
				return null;
			}

			return player;
		}
	}
}
