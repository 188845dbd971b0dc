/*
 * Holds the static catalogue of water, glass and pencil cosmetics and each player's ownership
 * state, which is kept in Five.SecurePrefs. Init builds one array per type in a fixed order and
 * registers each entry by id in a lookup dictionary. It then makes sure the first entry of each
 * type is unlocked and equipped, and it must run before any lookup, since the Get methods fall
 * back to index 0 of those arrays. Ownership is either a permanent flag key or a limited window
 * stored as a duration and a start time in whole seconds, and HasItem counts either one. The
 * GetUsed methods read the stored equipped id and fall back to the first item, saving it, when
 * that id is not owned.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

namespace Water {
	/// <summary>
	/// All members are static, so the dictionaries and arrays are shared by every caller for the
	/// whole session; nothing here clears them.
	/// </summary>
	public static class Cosmetics {

		/// <summary>
		/// TypeToString turns each value into the lowercase word used inside the prefs keys, so a
		/// new value also needs a case there, or its keys get an empty type segment.
		/// </summary>
		public enum Type {
			Water,
			Glass,
			Pencil
		}

		// totals
		private static Dictionary<string, CosmeticWater> watersDict = new Dictionary<string, CosmeticWater>(); 
		/// <summary>
		/// Id-to-item lookups filled by PutArrayToDictionary during Init; the arrays below keep the
		/// listing order and supply the fallback item at index 0.
		/// </summary>
		private static Dictionary<string, CosmeticGlass> glassesDict = new Dictionary<string, CosmeticGlass>();
		private static Dictionary<string, CosmeticPencil> pencilsDict = new Dictionary<string, CosmeticPencil>(); 

		/// <summary>
		/// Public ordered catalogues; index 0 of each is the free default that Init grants and that
		/// the Get methods return for unknown ids.
		/// </summary>
		public static CosmeticWater[] allWaters;
		public static CosmeticGlass[] allGlasses;
		public static CosmeticPencil[] allPencils;

		// >> Init
		public static void Init() {
			// These counts size the arrays and must equal the number of entries assigned below. A
			// larger count leaves null slots, and PutArrayToDictionary throws when it calls
			// SetupRemoteVars on one. A smaller count makes the last assignments throw
			// IndexOutOfRangeException. For example, waters fill indexes 0 through 22, which is 23
			// entries.
			int totalWater = 23;
			int totalGlass = 23;
			int totalPencil = 18;

			allWaters = new CosmeticWater[totalWater];
			allGlasses = new CosmeticGlass[totalGlass];
			allPencils = new CosmeticPencil[totalPencil];

			// Water

			// - BATCH 1
			var waterItem_01 = new CosmeticWater {
				id = "water-01",
				price = 0,
				color = new Color32(82, 174, 235, 255)
			};
			// The first water costs 0 and sits at index 0, which makes it the default granted by
			// the base-item block at the end of Init.
			allWaters[0] = waterItem_01;

			var waterItem_02 = new CosmeticWater {
				id = "water-02",
				price = 1000,
				color = new Color32(148, 210, 66, 255)
			};
			allWaters[1] = waterItem_02;

			var waterItem_03 = new CosmeticWater {
				id = "water-03",
				price = 1000,
				color = new Color32(255, 255, 0, 255)
			};
			allWaters[2] = waterItem_03;

			var waterItem_04 = new CosmeticWater {
				id = "water-04",
				price = 1000,
				color = new Color32(253, 177, 60, 255)
			};
			allWaters[3] = waterItem_04;

			var waterItem_05 = new CosmeticWater {
				id = "water-05",
				price = 1000,
				color = new Color32(253, 85, 60, 255)
			};
			allWaters[4] = waterItem_05;

			var waterItem_06 = new CosmeticWater {
				id = "water-06",
				price = 1000,
				color = new Color32(178, 179, 178, 255)
			};
			allWaters[5] = waterItem_06;

			var waterItem_07 = new CosmeticWater {
				id = "water-07",
				price = 1000,
				color = new Color32(52, 51, 52, 255)
			};
			allWaters[6] = waterItem_07;

			var waterItem_08 = new CosmeticWater {
				id = "water-08",
				price = 1000,
				color = new Color32(198, 76, 195, 255)
			};
			allWaters[7] = waterItem_08;

			var waterItem_09 = new CosmeticWater {
				id = "water-09",
				price = 1000,
				color = new Color32(255, 89, 159, 255)
			};
			allWaters[8] = waterItem_09;

			var waterItem_10 = new CosmeticWater {
				id = "water-10",
				price = 1000,
				color = new Color32(181, 110, 41, 255)
			};
			allWaters[9] = waterItem_10;

			var waterItem_11 = new CosmeticWater {
				id = "water-11",
				price = 1000,
				color = new Color32(79, 80, 255, 255)
			};
			allWaters[10] = waterItem_11;

			var waterItem_12 = new CosmeticWater {
				id = "water-12",
				price = 1000,
				color = new Color32(0, 212, 198, 255)
			};
			allWaters[11] = waterItem_12;

			var waterItem_13 = new CosmeticWater {
				id = "water-13",
				price = 1000,
				color = new Color32(0, 158, 85, 255)
			};
			allWaters[12] = waterItem_13;

			var waterItem_14 = new CosmeticWater {
				id = "water-14",
				price = 1000,
				color = new Color32(159, 122, 255, 255)
			};
			allWaters[13] = waterItem_14;

			var waterItem_15 = new CosmeticWater {
				id = "water-15",
				price = 1000,
				color = new Color32(236, 79, 99, 255)
			};
			allWaters[14] = waterItem_15;

			// - LIMITED
			var waterItem_Dracula = new CosmeticWater {
				id = "water-dracula",
				price = 10000,
				color = new Color32(251, 85, 59, 255),
				isLimited = true,
				remoteVarsCollection = "dracula",
				bundleName = "Vampy Pack"
			};
			// The limited waters set isLimited, a remoteVarsCollection name and a bundleName;
			// their slots continue from index 15, straight after the regular waters.
			allWaters[15] = waterItem_Dracula;

			var waterItem_Frankenstein = new CosmeticWater {
				id = "water-frankenstein",
				price = 10000,
				color = new Color32(0, 146, 69, 255),
				isLimited = true,
				remoteVarsCollection = "frankenstein",
				bundleName = "Franky Pack"
			};
			allWaters[16] = waterItem_Frankenstein;

			var waterItem_Pumpkin = new CosmeticWater {
				id = "water-pumpkin",
				price = 10000,
				color = new Color32(255, 142, 31, 255),
				isLimited = true,
				remoteVarsCollection = "pumpkin",
				bundleName = "Pumpkin Pack"
			};
			allWaters[17] = waterItem_Pumpkin;

			var waterItem_Gingerbread = new CosmeticWater {
				id = "water-gingerbread",
				price = 10000,
				color = new Color32(209, 62, 7, 255),
				isLimited = true,
				remoteVarsCollection = "gingerbread",
				bundleName = "Gingerbread Pack"
			};
			allWaters[18] = waterItem_Gingerbread;

			var waterItem_Grinch = new CosmeticWater {
				id = "water-grinch",
				price = 10000,
				color = new Color32(125, 242, 36, 255),
				isLimited = true,
				remoteVarsCollection = "grinch",
				bundleName = "Grinch Pack"
			};
			allWaters[19] = waterItem_Grinch;

			var waterItem_Rudolph = new CosmeticWater {
				id = "water-rudolph",
				price = 10000,
				color = new Color32(222, 109, 22, 255),
				isLimited = true,
				remoteVarsCollection = "rudolph",
				bundleName = "Rudolph Pack"
			};
			allWaters[20] = waterItem_Rudolph;

			var waterItem_Santa = new CosmeticWater {
				id = "water-santa",
				price = 10000,
				color = new Color32(255, 154, 77, 255),
				isLimited = true,
				remoteVarsCollection = "santa",
				bundleName = "Santa Pack"
			};
			allWaters[21] = waterItem_Santa;

			var waterItem_Snowman = new CosmeticWater {
				id = "water-snowman",
				price = 10000,
				color = new Color32(196, 230, 245, 255),
				isLimited = true,
				remoteVarsCollection = "snowman",
				bundleName = "Snowman Pack"
			};
			allWaters[22] = waterItem_Snowman;

			// Waters are registered only after the whole array is filled, because the helper walks
			// every slot and would fail on any that is still null.
			PutArrayToDictionary(allWaters, watersDict);

			// Glass
			var glassItem_01 = new CosmeticGlass {
				id = "glass-01",
				price = 0,
				color = new Color32(149, 165, 166, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_2-03",
				faceHappy = "emotions_2-02",
				faceExcited = "emotions_2-01"
			};
			// Each glass carries a resourcesName plus three face names. Many glasses share
			// resourcesName "glass-01" and differ only in color and faces.
			allGlasses[0] = glassItem_01;

			var glassItem_02 = new CosmeticGlass {
				id = "glass-02",
				price = 4000,
				color = new Color32(181, 109, 41, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_dog-03",
				faceHappy = "emotions_dog-02",
				faceExcited = "emotions_dog-01"
			};
			allGlasses[1] = glassItem_02;

			var glassItem_03 = new CosmeticGlass {
				id = "glass-03",
				price = 4000,
				color = new Color32(255, 143, 143, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_pig-03",
				faceHappy = "emotions_pig-02",
				faceExcited = "emotions_pig-01"
			};
			allGlasses[2] = glassItem_03;

			var glassItem_04 = new CosmeticGlass {
				id = "glass-04",
				price = 4000,
				color = new Color32(242, 242, 242, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_panda-03",
				faceHappy = "emotions_panda-02",
				faceExcited = "emotions_panda-01"
			};
			allGlasses[3] = glassItem_04;

			var glassItem_05 = new CosmeticGlass {
				id = "glass-05",
				price = 2000,
				color = new Color32(101, 102, 101, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_cat_1-03",
				faceHappy = "emotions_cat_1-02",
				faceExcited = "emotions_cat_1-01"
			};
			allGlasses[4] = glassItem_05;

			var glassItem_06 = new CosmeticGlass {
				id = "glass-06",
				price = 2000,
				color = new Color32(255, 255, 0, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_cat_2-03",
				faceHappy = "emotions_cat_2-02",
				faceExcited = "emotions_cat_2-01"
			};
			allGlasses[5] = glassItem_06;

			var glassItem_07 = new CosmeticGlass {
				id = "glass-07",
				price = 2000,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass_color-08",
				faceSad = "emotions_unicorn-03",
				faceHappy = "emotions_unicorn-02",
				faceExcited = "emotions_unicorn-01"
			};
			allGlasses[6] = glassItem_07;

			var glassItem_08 = new CosmeticGlass {
				id = "glass-08",
				price = 1000,
				color = new Color32(140, 158, 156, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_person_1-03",
				faceHappy = "emotions_person_1-02",
				faceExcited = "emotions_person_1-01"
			};
			allGlasses[7] = glassItem_08;

			var glassItem_09 = new CosmeticGlass {
				id = "glass-09",
				price = 1000,
				color = new Color32(148, 165, 165, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_person_2-03",
				faceHappy = "emotions_person_2-02",
				faceExcited = "emotions_person_2-01"
			};
			allGlasses[8] = glassItem_09;

			var glassItem_10 = new CosmeticGlass {
				id = "glass-010",
				price = 400,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_person_3-03",
				faceHappy = "emotions_person_3-02",
				faceExcited = "emotions_person_3-01"
			};
			allGlasses[9] = glassItem_10;

			var glassItem_11 = new CosmeticGlass {
				id = "glass-11",
				price = 150,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_squirrel-03",
				faceHappy = "emotions_squirrel-02",
				faceExcited = "emotions_squirrel-01"
			};
			allGlasses[10] = glassItem_11;

			// - LIMITED
			var glassItem_Dracula = new CosmeticGlass {
				id = "glass-dracula",
				price = 10000,
				color = new Color32(77, 77, 77, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_dracula-03",
				faceHappy = "emotions_dracula-02",
				faceExcited = "emotions_dracula-01",
				isLimited = true,
				remoteVarsCollection = "dracula"
			};
			allGlasses[11] = glassItem_Dracula;

			var glassItem_Frankenstein = new CosmeticGlass {
				id = "glass-frankenstein",
				price = 10000,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass_color-10",
				faceSad = "emotions_frankenstein-03",
				faceHappy = "emotions_frankenstein-02",
				faceExcited = "emotions_frankenstein-01",
				isLimited = true,
				remoteVarsCollection = "frankenstein"
			};
			allGlasses[12] = glassItem_Frankenstein;

			var glassItem_Pumpkin = new CosmeticGlass {
				id = "glass-pumpkin",
				price = 10000,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass_color-09",
				faceSad = "emotions_pumpkin-03",
				faceHappy = "emotions_pumpkin-02",
				faceExcited = "emotions_pumpkin-01",
				isLimited = true,
				remoteVarsCollection = "pumpkin"
			};
			allGlasses[13] = glassItem_Pumpkin;

			var glassItem_Bird01 = new CosmeticGlass {
				id = "glass-bird01",
				price = 10000,
				color = new Color32(255, 255, 0, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_bird_1-03",
				faceHappy = "emotions_bird_1-02",
				faceExcited = "emotions_bird_1-01",
				isLimited = true
			};
			// Unlike the first three limited glasses, this one and the limited glasses after it
			// set no remoteVarsCollection.
			allGlasses[14] = glassItem_Bird01;

			var glassItem_Giraffe01 = new CosmeticGlass {
				id = "glass-giraffe01",
				price = 10000,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass_color-06",
				faceSad = "emotions_giraffe-03",
				faceHappy = "emotions_giraffe-02",
				faceExcited = "emotions_giraffe-01",
				isLimited = true
			};
			allGlasses[15] = glassItem_Giraffe01;

			var glassItem_Person06 = new CosmeticGlass {
				id = "glass-person06",
				price = 10000,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass_color-07",
				faceSad = "emotions_person_6-03",
				faceHappy = "emotions_person_6-02",
				faceExcited = "emotions_person_6-01",
				isLimited = true
			};
			allGlasses[16] = glassItem_Person06;

			var glassItem_Gingerbread = new CosmeticGlass {
				id = "glass-gingerbread",
				price = 10000,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass_color-11",
				faceSad = "emotions_ginger-03",
				faceHappy = "emotions_ginger-02",
				faceExcited = "emotions_ginger-01",
				isLimited = true
			};
			allGlasses[17] = glassItem_Gingerbread;

			var glassItem_Grinch = new CosmeticGlass {
				id = "glass-grinch",
				price = 10000,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass_color-12",
				faceSad = "emotions_grinch-03",
				faceHappy = "emotions_grinch-02",
				faceExcited = "emotions_grinch-01",
				isLimited = true
			};
			allGlasses[18] = glassItem_Grinch;

			var glassItem_Rudolph = new CosmeticGlass {
				id = "glass-rudolph",
				price = 10000,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass_color-15",
				faceSad = "emotions_rudolph-03",
				faceHappy = "emotions_rudolph-02",
				faceExcited = "emotions_rudolph-01",
				isLimited = true
			};
			allGlasses[19] = glassItem_Rudolph;

			var glassItem_Santa = new CosmeticGlass {
				id = "glass-santa",
				price = 10000,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass_color-14",
				faceSad = "emotions_santa-03",
				faceHappy = "emotions_santa-02",
				faceExcited = "emotions_santa-01",
				isLimited = true
			};
			allGlasses[20] = glassItem_Santa;

			var glassItem_Snowman = new CosmeticGlass {
				id = "glass-snowman",
				price = 10000,
				color = new Color32(255, 255, 255, 255),
				resourcesName = "glass_color-13",
				faceSad = "emotions_snowman-03",
				faceHappy = "emotions_snowman-02",
				faceExcited = "emotions_snowman-01",
				isLimited = true
			};
			allGlasses[21] = glassItem_Snowman;

			var glassItem_Bear01 = new CosmeticGlass {
				id = "glass-bear01",
				price = 10000,
				color = new Color32(230, 147, 64, 255),
				resourcesName = "glass-01",
				faceSad = "emotions_bear_1-03",
				faceHappy = "emotions_bear_1-02",
				faceExcited = "emotions_bear_1-01",
				isLimited = true
			};
			allGlasses[22] = glassItem_Bear01;

			PutArrayToDictionary(allGlasses, glassesDict);

			// Pencil
			var pencilItem_01 = new CosmeticPencil {
				id = "pencil-01",
				price = 0,
				resourcesName = "pencil-01",
				inkColor = Color.black
			};
			// Pencils set an inkColor instead of a color and faces; the free default at index 0
			// uses Color.black.
			allPencils[0] = pencilItem_01;

			var pencilItem_02 = new CosmeticPencil {
				id = "pencil-02",
				price = 2000,
				resourcesName = "pencil-02",
				inkColor = new Color32(74, 101, 165, 255)
			};
			allPencils[1] = pencilItem_02;

			var pencilItem_03 = new CosmeticPencil {
				id = "pencil-03",
				price = 2000,
				resourcesName = "pencil-03",
				inkColor = new Color32(121, 49, 118, 255)
			};
			allPencils[2] = pencilItem_03;

			var pencilItem_04 = new CosmeticPencil {
				id = "pencil-04",
				price = 2000,
				resourcesName = "pencil-04",
				inkColor = new Color32(50, 74, 170, 255)
			};
			allPencils[3] = pencilItem_04;

			var pencilItem_05 = new CosmeticPencil {
				id = "pencil-05",
				price = 1000,
				resourcesName = "pencil-05",
				inkColor = new Color32(0, 116, 145, 255)
			};
			allPencils[4] = pencilItem_05;

			var pencilItem_06 = new CosmeticPencil {
				id = "pencil-06",
				price = 1000,
				resourcesName = "pencil-06",
				inkColor = new Color32(23, 130, 92, 255)
			};
			allPencils[5] = pencilItem_06;

			var pencilItem_07 = new CosmeticPencil {
				id = "pencil-07",
				price = 400,
				resourcesName = "pencil-07",
				inkColor = new Color32(222, 33, 34, 255)
			};
			allPencils[6] = pencilItem_07;

			var pencilItem_08 = new CosmeticPencil {
				id = "pencil-08",
				price = 400,
				resourcesName = "pencil-08",
				inkColor = new Color32(231, 33, 118, 255)
			};
			allPencils[7] = pencilItem_08;

			var pencilItem_09 = new CosmeticPencil {
				id = "pencil-09",
				price = 150,
				resourcesName = "pencil-09",
				inkColor = new Color32(239, 90, 38, 255)
			};
			allPencils[8] = pencilItem_09;

			var pencilItem_10 = new CosmeticPencil {
				id = "pencil-10",
				price = 150,
				resourcesName = "pencil-10",
				inkColor = new Color32(140,97,57,255)
			};
			allPencils[9] = pencilItem_10;

			// - LIMITED
			var pencilItem_Dracula = new CosmeticPencil {
				id = "pencil-dracula",
				price = 10000,
				resourcesName = "pencil-11",
				inkColor = new Color32(147, 39, 143, 255),
				isLimited = true,
				remoteVarsCollection = "dracula"
			};
			allPencils[10] = pencilItem_Dracula;

			var pencilItem_Frankenstein = new CosmeticPencil {
				id = "pencil-frankenstein",
				price = 10000,
				resourcesName = "pencil-13",
				inkColor = new Color32(96, 56, 19, 255),
				isLimited = true,
				remoteVarsCollection = "frankenstein"
			};
			allPencils[11] = pencilItem_Frankenstein;

			var pencilItem_pumpkin = new CosmeticPencil {
				id = "pencil-pumpkin",
				price = 10000,
				resourcesName = "pencil-12",
				inkColor = new Color32(57, 181, 74, 255),
				isLimited = true,
				remoteVarsCollection = "pumpkin"
			};
			allPencils[12] = pencilItem_pumpkin;

			var pencilItem_Gingerbread = new CosmeticPencil {
				id = "pencil-gingerbread",
				price = 10000,
				resourcesName = "pencil-15",
				inkColor = new Color32(237, 28, 36, 255),
				isLimited = true,
				remoteVarsCollection = "gingerbread"
			};
			allPencils[13] = pencilItem_Gingerbread;

			var pencilItem_Grinch = new CosmeticPencil {
				id = "pencil-grinch",
				price = 10000,
				resourcesName = "pencil-16",
				inkColor = new Color32(0, 146, 69, 255),
				isLimited = true,
				remoteVarsCollection = "grinch"
			};
			allPencils[14] = pencilItem_Grinch;

			var pencilItem_Rudolph = new CosmeticPencil {
				id = "pencil-rudolph",
				price = 10000,
				resourcesName = "pencil-14",
				inkColor = new Color32(241, 90, 36, 255),
				isLimited = true,
				remoteVarsCollection = "rudolph"
			};
			allPencils[15] = pencilItem_Rudolph;

			var pencilItem_Santa = new CosmeticPencil {
				id = "pencil-santa",
				price = 10000,
				resourcesName = "pencil-18",
				inkColor = new Color32(255, 0, 0, 255),
				isLimited = true,
				remoteVarsCollection = "santa"
			};
			allPencils[16] = pencilItem_Santa;

			var pencilItem_Snowman = new CosmeticPencil {
				id = "pencil-snowman",
				price = 10000,
				resourcesName = "pencil-17",
				inkColor = new Color32(41, 171, 226, 255),
				isLimited = true,
				remoteVarsCollection = "snowman"
			};
			allPencils[17] = pencilItem_Snowman;

			// Pencils are registered last, so all three dictionaries are complete before the
			// base-item checks below read ownership.
			PutArrayToDictionary(allPencils, pencilsDict);

			// Ensure base items
			if(!Cosmetics.HasItem(Cosmetics.Type.Water, allWaters[0].id)) {
				Cosmetics.UnlockItem(Cosmetics.Type.Water, allWaters[0].id);
				Cosmetics.UseItem(Cosmetics.Type.Water, allWaters[0].id);
			}

			if(!Cosmetics.HasItem(Cosmetics.Type.Glass, allGlasses[0].id)) {
				Cosmetics.UnlockItem(Cosmetics.Type.Glass, allGlasses[0].id);
				Cosmetics.UseItem(Cosmetics.Type.Glass, allGlasses[0].id);
			}

			if(!Cosmetics.HasItem(Cosmetics.Type.Pencil, allPencils[0].id)) {
				Cosmetics.UnlockItem(Cosmetics.Type.Pencil, allPencils[0].id);
				Cosmetics.UseItem(Cosmetics.Type.Pencil, allPencils[0].id);
			}
		}
		// << Init

		private static void PutArrayToDictionary<T>(T[] ts, Dictionary<string, T> dict) where T : CosmeticItem {
			// Walks every slot in order; SetupRemoteVars runs on each item before that item
			// becomes reachable through the dictionary.
			for(int i = 0; i < ts.Length; i++) {
				ts[i].SetupRemoteVars();
				// Dictionary.Add throws ArgumentException on a duplicate id, so ids must be unique
				// within a type. Init must also run only once per session, because the static
				// dictionaries are never cleared.
				dict.Add(ts[i].id, ts[i]);
			}
		}

		/// <summary>
		/// Maps a type to the lowercase word used in every prefs key; a value with no case falls
		/// through to an empty string.
		/// </summary>
		public static string TypeToString(Cosmetics.Type type) {
			switch(type) {
				case Cosmetics.Type.Water: return "water";
				case Cosmetics.Type.Glass: return "glass";
				case Cosmetics.Type.Pencil: return "pencil";
			}

			return string.Empty;
		}

		// user prefs keys
		public static string CosmeticKey(Cosmetics.Type type, string id) {
			// Key of the permanent ownership flag. For example, Water and "water-02" give
			// "cosmetic_water_water-02". HasItem checks only whether this key exists.
			return "cosmetic_" + TypeToString(type) + "_" + id;
		}

		public static string CosmeticUsedKey(Cosmetics.Type type) {
			// Holds one equipped id per type, e.g. "cosmetic_used_pencil". UseItem overwrites it,
			// so equipping one item replaces the previous one.
			return "cosmetic_used_" + TypeToString(type);
		}

		// >> Limited
		public static string CosmeticLimitedDurationKey(Cosmetics.Type type, string id) {
			// Key of a limited unlock's length in seconds, e.g.
			// "cosmetic_water_water-dracula_limited_duration".
			return "cosmetic_" + TypeToString(type) + "_" + id + "_limited_duration";
		}

		/// <summary>
		/// Key of a limited unlock's start moment, stored as whole seconds taken from
		/// DateTime.UtcNow.Ticks.
		/// </summary>
		public static string CosmeticLimitedStartKey(Cosmetics.Type type, string id) {
			return "cosmetic_" + TypeToString(type) + "_" + id + "_limited_start";
		}
		// << Limited

		public static void UseItem(Cosmetics.Type type, string id) {
			// Stores the id without checking that it exists or is owned; GetUsedWater,
			// GetUsedGlass and GetUsedPencil validate it later through the Get lookup and HasItem.
			Five.SecurePrefs.SetString(CosmeticUsedKey(type), id);
		}

		public static void UnlockItem(Cosmetics.Type type, string id) {
			// Writes the permanent flag. The stored value is never read back here, because HasItem
			// only asks whether the key exists.
			Five.SecurePrefs.SetInt(CosmeticKey(type, id), 1); // 1 == true 
		}

		/// <summary>
		/// Timed unlock: records how many seconds the item stays owned and when the window began.
		/// It neither sets the permanent flag nor equips the item. Calling it again restarts the
		/// window from now with the new duration.
		/// </summary>
		public static void UnlockItem(Cosmetics.Type type, string id, long duration) {
			Five.SecurePrefs.SetLong(CosmeticLimitedDurationKey(type, id), duration);
			Five.SecurePrefs.SetLong(CosmeticLimitedStartKey(type, id), DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond);
		}

		public static bool HasItem(Cosmetics.Type type, string id) {
			// The item counts as owned when the permanent flag exists or when fewer than duration
			// seconds have passed since start. Example: start 1000, duration 3600 and now 2000
			// give 1000 < 3600, so it is owned. At now 4600 the elapsed time equals the duration,
			// so it is no longer owned.
			long duration = Five.SecurePrefs.GetLong(CosmeticLimitedDurationKey(type, id));
			long start = Five.SecurePrefs.GetLong(CosmeticLimitedStartKey(type, id));
			return Five.SecurePrefs.HasKey(CosmeticKey(type, id)) || (DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond) - start < duration;
		}

		public static long GetUnlockLimitedDuration(Cosmetics.Type type, string id) {
			long duration = Five.SecurePrefs.GetLong(CosmeticLimitedDurationKey(type, id));
			long start = Five.SecurePrefs.GetLong(CosmeticLimitedStartKey(type, id));

			// Returns the remaining seconds of the limited window, clamped at zero, and ignores
			// the permanent flag. Example: duration 3600, start 1000 and now 2000 give 3600 - 1000
			// = 2600. At now 5000 the raw value is -400, so 0 is returned, which CosmeticWaterItem
			// treats as no timer.
			long diff = duration - ((DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond) - start);
			if(diff < 0) diff = 0;

			return diff;
		}

		/// <summary>
		/// An id missing from the dictionary, such as one not in the catalogue, resolves to the
		/// first water instead of null.
		/// </summary>
		public static CosmeticWater GetWater(string id) {
			CosmeticWater water;
			if(watersDict.TryGetValue(id, out water)) {
				return water;
			}
			
			return allWaters[0];
		}

		/// <summary>
		/// Same lookup with fallback as GetWater, defaulting to the first glass.
		/// </summary>
		public static CosmeticGlass GetGlass(string id) {
			CosmeticGlass glass;
			if(glassesDict.TryGetValue(id, out glass)) {
				return glass;
			}
			
			return allGlasses[0];
		}

		/// <summary>
		/// Same lookup with fallback as GetWater, defaulting to the first pencil.
		/// </summary>
		public static CosmeticPencil GetPencil(string id) {
			CosmeticPencil pencil;
			if(pencilsDict.TryGetValue(id, out pencil)) {
				return pencil;
			}

			return allPencils[0];
		}

		// GetUsed
		public static CosmeticWater GetUsedWater() {
			// Resolves the stored id, then checks ownership again so an expired limited water does
			// not stay equipped. In that case the first water is saved as equipped and returned.
			// Example: a stored "water-dracula" whose window has ended yields "water-01" and
			// rewrites the used key.
			CosmeticWater item = GetWater(Five.SecurePrefs.GetString(Cosmetics.CosmeticUsedKey(Cosmetics.Type.Water)));
			if(Cosmetics.HasItem(Cosmetics.Type.Water, item.id)) {
				return item;
			}

			Cosmetics.UseItem(Cosmetics.Type.Water, allWaters[0].id);
			return allWaters[0];
		}

		public static CosmeticGlass GetUsedGlass() {
			// Same rule as GetUsedWater, applied to glasses with the first glass as fallback.
			CosmeticGlass item = GetGlass(Five.SecurePrefs.GetString(Cosmetics.CosmeticUsedKey(Cosmetics.Type.Glass)));
			if(Cosmetics.HasItem(Cosmetics.Type.Glass, item.id)) {
				return item;
			}

			Cosmetics.UseItem(Cosmetics.Type.Glass, allGlasses[0].id);
			return allGlasses[0];
		}

		public static CosmeticPencil GetUsedPencil() {
			// Same rule as GetUsedWater, applied to pencils with the first pencil as fallback.
			CosmeticPencil item = GetPencil(Five.SecurePrefs.GetString(Cosmetics.CosmeticUsedKey(Cosmetics.Type.Pencil)));
			if(Cosmetics.HasItem(Cosmetics.Type.Pencil, item.id)) {
				return item;
			}

			Cosmetics.UseItem(Cosmetics.Type.Pencil, allPencils[0].id);
			return allPencils[0];
		}
	}
}
