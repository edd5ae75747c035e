namespace GarvaRel.EndlessSpace2;

/// <summary>
/// Fixed table of the game methods the trainer binds to, grouped by module. Each BoundMethod has
/// nine fields in this order: module file name, declaring type, full method signature, a
/// 64-hex-digit code hash, an integer, the instruction offsets, a per-module GUID string, a
/// pipe-separated method descriptor, and the exception-block list. The check data is meant to
/// confirm that the game build matches before anything is patched, so every field of an entry must
/// come from the same build of its module.
/// </summary>
internal static class Declarations
{
    internal static readonly BoundMethod[] Methods = new BoundMethod[]
    {
        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Game.GameManager",
            "Amplitude.Unity.Game.GameManager::CreateGame()",
            "5B0A573E760BC8210C19BE9B6D979424AFCD4BAFE0FFF88C1A581457BDAE6434",
            8264,
            new[] { 0, 1, 6, 11, 12, 17, 18, 23, 28, 33, 38, 39, 40, 45, 46, 51, 56, 61, 66, 67, 68, 69, 74, 75, 81, 86, 91, 92 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Void|True|4|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Game.GameManager/<OnCreateGameAsync>c__Iterator1",
            "Amplitude.Unity.Game.GameManager/<OnCreateGameAsync>c__Iterator1::MoveNext()",
            "85C1603AAEB41CDB78C2E2E40DA6A7EBC73BC163ACE3C880BA777286F0F26777",
            15826,
            new[] { 0, 1, 6, 7, 8, 9, 14, 15, 32, 37, 38, 43, 44, 49, 50, 55, 60, 61, 66, 71, 76, 81, 82, 83, 88, 89, 94, 99, 104, 109, 110, 115, 120, 121, 126, 131, 136, 141, 142, 143, 148, 153, 158, 159, 164, 169, 174, 175, 176, 181, 182, 187, 189, 190, 191, 196, 201, 202, 203, 208, 213, 218, 223, 224, 229, 230, 235, 240, 245, 250, 251, 252, 257, 258, 263, 268, 269, 270, 275, 280, 285, 290, 291, 296, 298, 299, 300, 305, 310, 311, 312, 317, 318, 319, 320 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Boolean|True|2|System.UInt32",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Game.GameManager/<CreateGameAsync>c__Iterator2",
            "Amplitude.Unity.Game.GameManager/<CreateGameAsync>c__Iterator2::MoveNext()",
            "0F0BF3A32F4BE4530EBE9B0688929A0D8A57B8E9495EF24A590C258F811F1C0F",
            15832,
            new[] { 0, 1, 6, 7, 8, 9, 14, 15, 28, 33, 34, 35, 40, 45, 50, 51, 56, 58, 59, 60, 65, 70, 71, 76, 81, 86, 91, 96, 101, 102, 107, 108, 113, 118, 119, 124, 129, 130, 135, 136, 137, 142, 147, 152, 157, 158, 159, 164, 165, 166, 167 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Boolean|True|3|System.UInt32",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Session.Session",
            "Amplitude.Unity.Session.Session::Open(SessionMode,System.Int32)",
            "665E8978FB0D7FDE7062FFDE017C282D2110D34523169DB0269827B46E2D972E",
            10841,
            new[] { 0, 1, 6, 11, 16, 21, 22, 23, 24, 29, 30, 31, 36, 37, 38, 43, 44, 45, 50, 51, 56, 57, 62, 67, 68, 73, 74, 79, 80, 82, 88, 93, 98, 99, 104, 105, 110, 115, 120, 125, 126, 131, 136, 137, 139, 144, 149, 154, 155, 160, 165, 166, 168, 173, 178, 179, 180, 181, 186, 191, 192, 197, 198, 199, 220, 225, 226, 227, 232, 237, 242, 243, 244, 245, 250, 251, 256, 261, 262, 267, 272, 273, 278, 283, 288, 293, 298, 299, 300, 305, 306, 312, 317, 322, 323, 328, 329, 335, 340, 345, 346, 351, 352, 353, 359, 364, 369, 370, 375, 376, 382, 387, 392, 393, 398, 399, 405, 410, 415, 416, 421, 422, 428, 433, 438, 439, 444, 445, 451, 456, 461, 466, 468, 470, 471, 477, 482, 487, 489, 490, 496, 501, 506, 508, 509, 515, 520, 525, 526, 531, 532, 538, 543, 548, 549, 554, 559, 561, 562, 567, 572, 574, 575, 580, 582, 587, 592, 593, 598, 599, 600, 602, 607, 608, 613, 618, 623, 624, 629, 630, 635, 640, 641, 646, 651, 652, 653, 658, 659, 665, 670, 675, 676, 678, 683, 688, 693, 698, 703, 704, 705, 710, 711, 712, 717, 718, 719, 724, 725, 730, 731, 737, 742, 747, 748, 749, 750, 755, 760, 765 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Void|True|6|SessionMode,Amplitude.Unity.Framework.Version,Amplitude.Unity.Framework.Version,SessionMode,Amplitude.Unity.Steam.ISteamClientService,Amplitude.Interop.Steamworks/SteamMatchMaking/ELobbyType,System.UInt64",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Session.SessionManager",
            "Amplitude.Unity.Session.SessionManager::LateUpdate()",
            "B4E0C77150A4DD80D99B8F720B6D208AB7877B49FD3BB069BAB592BDEB88A3CE",
            10885,
            new[] { 0, 1, 6, 11, 12, 17, 22 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Void|False|8|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Messaging.MessageBox",
            "Amplitude.Unity.Messaging.MessageBox::Connect(Amplitude.Interop.Steamworks/SteamID,Amplitude.Unity.Messaging.MessagePipe)",
            "CA846535C189BBB51F7901CF5747D75A522A84001799137119CB9EC6BE7C418D",
            10268,
            new[] { 0, 1, 6, 7, 12, 17, 18, 19, 24, 25, 30, 31, 36, 37, 42 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Void|False|8|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Messaging.MessageBox",
            "Amplitude.Unity.Messaging.MessageBox::TryReceiveMessage(Amplitude.Unity.Messaging.IMessage&,Amplitude.Interop.Steamworks/SteamID&)",
            "7B5ACE550104934870C9D2D8F3FA4FC551D4B70893886BE1E2C5FF7B0057EC42",
            10272,
            new[] { 0, 1, 6, 7, 8, 13, 14, 19, 24, 25, 30, 31, 36, 41, 42, 43, 45, 50, 51, 52, 54, 59, 60, 61, 62, 67, 72, 73, 78, 79, 80, 81, 82, 83, 88, 89, 90, 91, 92 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Boolean|True|2|System.Object,System.Collections.Generic.KeyValuePair`2<Amplitude.Unity.Messaging.Message,Amplitude.Interop.Steamworks/SteamID>,System.Boolean",
            "Finally;13;59;72;7;-1;"),

        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Messaging.MessageBox",
            "Amplitude.Unity.Messaging.MessageBox::SteamNetworkingService_MessageReceived(System.Object,Amplitude.Unity.Steam.SteamNetworkingMessageReceivedEventArgs)",
            "7E96F2B6A45802FE696623B2DAF703F33C002EE331AB33109D1279D3C0CA06F2",
            10275,
            new[] { 0, 1, 6, 7, 8, 13, 14, 19, 20, 25, 26, 31, 36, 41, 46, 47, 52, 53 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Void|True|3|System.Object",
            "Finally;13;33;46;7;-1;"),

        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Simulation.SimulationObject",
            "Amplitude.Unity.Simulation.SimulationObject::Unsafe_SetPropertyBaseValue(Amplitude.StaticString,System.Single)",
            "F10989E969E81088631FAF50CFCEF8AD2C6ABB0229B8F0939F82F7BD87ACE683",
            11162,
            new[] { 0, 1, 2, 7, 8, 9, 10, 15, 16, 17, 22, 27, 28, 29, 30, 31, 36, 37, 42, 43, 44, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 63, 64, 65, 66, 67, 69, 70, 71, 72, 77, 78, 79, 80, 81, 86 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Void|True|4|System.Int32,Amplitude.Unity.Simulation.SimulationProperty,System.Int32,System.Int32",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Simulation.SimulationObject",
            "Amplitude.Unity.Simulation.SimulationObject::SetPropertyBaseValue(Amplitude.StaticString,System.Single)",
            "1819DE256B2DA8FFD9C3EDDFE9D621285ADE25640B0C0C4AEB94DA8DA5C3FA00",
            11201,
            new[] { 0, 5, 6, 7, 12, 13, 14, 15, 20, 25, 26, 31, 32 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Void|True|3|System.Object",
            "Finally;12;13;25;7;-1;"),

        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Simulation.SimulationProperty_DefaultProperty",
            "Amplitude.Unity.Simulation.SimulationProperty_DefaultProperty::set_BaseValue(System.Single)",
            "DC0BE0AAABCF8FCF9DC4BD8D862C1319121589406F3CE57604F5AF6C9AF2807A",
            11312,
            new[] { 0, 1, 6, 7, 12, 13, 14, 19, 20, 21, 26 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Void|False|8|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp-firstpass.dll",
            "Amplitude.Unity.Simulation.SimulationProperty_Proportional",
            "Amplitude.Unity.Simulation.SimulationProperty_Proportional::SetRatioValueFromFloatValue(System.Single)",
            "F83EE4CE9C115BFD7ECDD50EC52273518DF46027CFDDDA300F60D087848944E0",
            11340,
            new[] { 0, 1, 2, 7, 12, 17, 18, 19, 20, 25, 30, 35, 36, 37, 42, 47, 48, 49, 50, 55, 60, 61, 66, 71, 72, 73, 74, 75, 76, 77, 78, 79, 80, 85 },
            "fa239c2a-f7dd-4091-927b-7cec1a2036b0",
            "instance|System.Void|True|4|System.Single,System.Single",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "PlayerControllerRepository",
            "PlayerControllerRepository::Register(PlayerController)",
            "161BF4BCC5B1CBD9E8CA1CDC506DA91A3408B39E864B0B6E4C25A2A1756F2306",
            8439,
            new[] { 0, 1, 6, 11, 12, 13, 18, 19, 20, 21, 22, 27, 32, 33, 38, 39, 41, 42, 47, 48, 49, 50, 51, 56, 57, 58, 59, 60, 61, 62, 63, 64, 65, 66, 71 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|5|PlayerController[]",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "PlayerControllerRepository",
            "PlayerControllerRepository::SetActivePlayerController(PlayerController)",
            "200998670C7436C20D0F6C8BFF2D9C3D762C57FFBCF92C12568CB46693540D1F",
            8440,
            new[] { 0, 1, 6, 11, 16, 17, 18, 23, 28, 29, 34, 39, 40, 45, 50, 55, 60, 61, 66, 67, 72, 73, 74, 75, 80, 85, 86, 91, 96, 101, 106, 111, 116, 117, 118, 119, 120, 125, 130, 131, 136, 137, 138, 143, 144, 149, 154, 155, 160, 161, 162, 167, 172 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|5|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameManager/<OnCreateGameAsync>c__Iterator3",
            "GameManager/<OnCreateGameAsync>c__Iterator3::MoveNext()",
            "DBCF54AED8E49D7D20896821DC2765A7C3B85BBFB41236E21168D9744093A98F",
            73729,
            new[] { 0, 1, 6, 7, 8, 9, 14, 15, 16, 17, 42, 47, 48, 49, 54, 59, 64, 65, 70, 72, 73, 74, 79, 84, 85, 86, 91, 96, 101, 106, 107, 112, 113, 118, 123, 128, 133, 134, 135, 136, 141, 142, 147, 152, 157, 162, 163, 168, 169, 170, 171, 176, 181, 186, 187, 192, 193, 194, 199, 204, 209, 214, 215, 220, 225, 230, 231, 236, 241, 242, 247, 252, 257, 258, 263, 264, 269, 274, 279, 284, 285, 290, 295, 296, 301, 302, 303, 308, 313, 314, 315, 320, 321, 322, 327, 328, 333, 338, 339, 344, 349, 350, 351, 352, 357, 362, 363, 364, 369, 374, 379, 380, 385, 390, 391, 396, 401, 406, 407, 412, 417, 418, 423, 428, 429, 430, 435, 436, 441, 442, 447, 452, 457, 459, 460, 465, 466, 471, 476, 477, 482, 487, 489, 490, 495, 496, 497, 502, 503, 508, 510, 511, 512, 517, 522, 523, 528, 533, 538, 543, 548, 549, 554, 559, 564, 565, 570, 575, 580, 581, 586, 591, 593, 594, 599, 601, 602, 607, 612, 617, 622, 624, 629, 630, 635, 640, 645, 646, 651, 656, 661, 662, 667, 672, 677, 682, 687, 688, 693, 698, 703, 705, 706, 711, 712, 717, 722, 723, 728, 733, 735, 736, 737, 742, 747, 752, 757, 758, 763, 764, 765, 766, 771, 772, 777, 778, 779, 784, 785, 790, 795, 797, 798, 799, 800, 801, 810, 811, 816, 817, 822, 823, 824, 829, 830, 835, 836, 841, 846, 847, 852, 858, 863, 868, 873, 878, 879, 884, 889, 894, 895, 900, 905, 906, 911, 916, 917, 918, 919, 924, 925, 930, 932, 933, 934, 939, 940, 941, 946, 947, 952, 957, 962, 967, 968, 970, 971, 972, 977, 978, 983, 984, 985, 990, 991, 996, 1001, 1002, 1007, 1009, 1010, 1011, 1016, 1021, 1022, 1023, 1028, 1029, 1030, 1031 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Boolean|True|5|System.UInt32,System.Boolean,UnityEngine.GameObject,Generator.ConfigurationManager,System.Exception,GalaxyGeneratorParser,System.Exception",
            "Catch;338;119;457;33;-1;System.Exception\nCatch;580;123;703;33;-1;System.Exception\nFinally;798;169;967;11;-1;"),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameManager/<OnCreateGameAsync>c__Iterator3",
            "GameManager/<OnCreateGameAsync>c__Iterator3::<>__Finally0()",
            "AA4B98CA0CF69FFD81976A3F5B083E395734B0640C7EE737081914C65752481D",
            73734,
            new[] { 0, 1, 6, 11, 12, 17, 22 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|False|8|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "Game/<LoadGame>c__Iterator8",
            "Game/<LoadGame>c__Iterator8::MoveNext()",
            "6CF13825E80062E04C195833CE676C42F52F913EADC1FFC62358E4980BD24744",
            73668,
            new[] { 0, 1, 6, 7, 8, 9, 14, 15, 44, 49, 50, 55, 60, 61, 66, 67, 72, 77, 82, 83, 88, 93, 98, 99, 104, 105, 110, 115, 120, 121, 126, 131, 136, 137, 142, 143, 148, 153, 158, 159, 164, 169, 174, 175, 180, 181, 186, 191, 196, 197, 202, 207, 212, 213, 218, 219, 224, 229, 234, 235, 240, 245, 250, 251, 256, 257, 262, 267, 272, 273, 278, 283, 288, 289, 294, 295, 300, 305, 310, 311, 316, 321, 326, 327, 332, 337, 342, 347, 348, 353, 358, 363, 368, 369, 374, 379, 384, 385, 386, 391, 392, 397, 402, 407, 412, 417, 418, 423, 424, 429, 434, 439, 440, 445, 450, 455, 460, 461, 466, 467, 472, 477, 482, 487, 492, 493, 498, 503, 504, 509, 514, 515, 516, 521, 522, 527, 532, 533, 538, 539, 544, 549, 550, 555, 556, 561, 566, 571, 572, 577, 578, 579, 584, 585, 590, 591, 592, 597, 602, 603, 604, 609, 610, 615, 616, 621, 626, 631, 636, 641, 642, 647, 648, 653, 654, 659, 660, 665, 666, 671, 672, 673, 678, 679, 684, 689, 690, 695, 696, 701, 706, 711, 712, 713, 718, 723, 724, 729, 730, 735, 736, 737, 742, 747, 749, 751, 756, 757, 762, 763, 768, 769, 774, 776, 781, 783, 788, 789, 794, 795, 800, 805, 806, 811, 816, 817, 818, 819, 824, 829, 830, 831, 836, 841, 842, 847, 848, 853, 858, 859, 864, 865, 870, 875, 876, 881, 886, 887, 888, 893, 894, 899, 904, 909, 914, 915, 920, 922, 923, 924, 929, 934, 939, 940, 945, 946, 947, 948, 953, 958, 963, 964, 965, 966, 971, 972, 977, 982, 984, 986, 991, 996, 997, 1002, 1003, 1004, 1009, 1010, 1015, 1017, 1018, 1019, 1024, 1029, 1030, 1031, 1036, 1037, 1038, 1043, 1044, 1049, 1050, 1055, 1060, 1061, 1062, 1067, 1068, 1069, 1074, 1075, 1080, 1081, 1086, 1091, 1092, 1097, 1098, 1103, 1108, 1113, 1114, 1119, 1121, 1122, 1127, 1128, 1133, 1134, 1135, 1140, 1145, 1147, 1152, 1154, 1156, 1161, 1163, 1164, 1169, 1170, 1175, 1177, 1182, 1184, 1189, 1190, 1195, 1197, 1202, 1204, 1209, 1210, 1211, 1216, 1221, 1222, 1227, 1232, 1233, 1238, 1239, 1244, 1249, 1250, 1255, 1256, 1261, 1266, 1271, 1272, 1277, 1279, 1280, 1285, 1286, 1291, 1292, 1293, 1298, 1303, 1305, 1307, 1312, 1313, 1318, 1319, 1324, 1325, 1330, 1332, 1337, 1339, 1344, 1345, 1350, 1352, 1357, 1359, 1364, 1365, 1366, 1371, 1376, 1381, 1382, 1387, 1392, 1397, 1402, 1407, 1412, 1413, 1418, 1423, 1424, 1425, 1430, 1435, 1440, 1445, 1446, 1451, 1456, 1457, 1462, 1467, 1468, 1473, 1478, 1479, 1480, 1485, 1490, 1495, 1496, 1497, 1502, 1507, 1512, 1513, 1514, 1515, 1520, 1521, 1526, 1527, 1532, 1533, 1538, 1539, 1544, 1545, 1550, 1555, 1556, 1557, 1562, 1563, 1568, 1569, 1574, 1579, 1584, 1585, 1590, 1592, 1593, 1594, 1599, 1604, 1605, 1610, 1615, 1616, 1621, 1626, 1627, 1632, 1637, 1642, 1647, 1649, 1651, 1656, 1657, 1662, 1667, 1668, 1669, 1674, 1679, 1680, 1681, 1686, 1691, 1692, 1697, 1698, 1703, 1708, 1709, 1714, 1715, 1720, 1725, 1726, 1727, 1732, 1733, 1738, 1743, 1748, 1749, 1754, 1756, 1757, 1758, 1763, 1768, 1769, 1770, 1775, 1776, 1777, 1782, 1783, 1788, 1789, 1794, 1799, 1800, 1801, 1806, 1807, 1812, 1817, 1822, 1823, 1824, 1829, 1834, 1835, 1836, 1841, 1846, 1847, 1852, 1853, 1858, 1859, 1864, 1865, 1870, 1875, 1876, 1877, 1882, 1887, 1892, 1893, 1898, 1900, 1901, 1902, 1907, 1912, 1917, 1918, 1923, 1924, 1925, 1926, 1931, 1936, 1937, 1942, 1943, 1944, 1949, 1950, 1951, 1956, 1957, 1962, 1963, 1968, 1973, 1974, 1975, 1980, 1981, 1986, 1987, 1992, 1997, 2002, 2007, 2012, 2013, 2014, 2019, 2020, 2021, 2022 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Boolean|True|6|System.UInt32,System.Boolean,System.IO.MemoryStream,Amplitude.Serialization.Serializer,Amplitude.Serialization.Serializer,System.TimeSpan,System.IO.MemoryStream,Amplitude.Serialization.Serializer,IGameStatisticsManagementService,System.IO.MemoryStream,Amplitude.Serialization.Serializer,IPopulationsManagementService",
            "Finally;603;38;641;13;-1;\nFinally;578;81;659;13;-1;\nFinally;749;25;774;15;-1;\nFinally;723;71;794;23;-1;\nFinally;1147;28;1175;15;-1;\nFinally;1121;74;1195;15;-1;\nFinally;1305;25;1330;15;-1;\nFinally;1279;71;1350;15;-1;"),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "Game/<CreateNewGame>c__Iterator9",
            "Game/<CreateNewGame>c__Iterator9::MoveNext()",
            "693442CCBC4D94DBC4BEAD9CDB5EFCB690F08E6D8856161EBDE46E497D0BCB83",
            73676,
            new[] { 0, 1, 6, 7, 8, 9, 14, 15, 36, 41, 42, 47, 52, 53, 58, 63, 64, 65, 70, 75, 80, 85, 86, 87, 92, 97, 102, 107, 108, 113, 118, 119, 124, 129, 130, 135, 140, 141, 146, 151, 156, 157, 162, 167, 168, 173, 178, 183, 184, 189, 190, 195, 200, 205, 206, 207, 212, 217, 218, 223, 228, 233, 234, 235, 240, 245, 246, 247, 252, 257, 258, 259, 264, 265, 270, 275, 280, 281, 282, 287, 288, 293, 294, 299, 304, 309, 310, 315, 320, 321, 322, 327, 332, 333, 334, 339, 340, 345, 350, 352, 353, 358, 359, 364, 365, 370, 375, 380, 381, 386, 391, 396, 397, 399, 404, 406, 407, 412, 414, 419, 421, 422, 427, 428, 433, 438, 443, 445, 446, 451, 452, 457, 462, 467, 468, 470, 475, 477, 478, 483, 488, 493, 495, 500, 501, 506, 508, 509, 510, 512, 514, 515, 520, 525, 530, 535, 540, 542, 543, 548, 549, 550, 551, 552, 553, 554, 559, 564, 565, 566, 571, 572, 577, 582, 587, 588, 589, 594, 599, 604, 609, 614, 615, 617, 622, 623, 628, 633, 638, 639, 644, 646, 647, 652, 657, 658, 663, 664, 665, 666, 671, 676, 681, 686, 687, 692, 693, 698, 699, 704, 709, 714, 715, 720, 722, 723, 728, 733, 735, 737, 742, 743, 745, 750, 751, 756, 757, 758, 760, 765, 766, 767, 768, 770, 775, 776, 781, 783, 788, 793, 795, 796, 801, 806, 811, 813, 818, 823, 824, 829, 831, 833, 835, 840, 841, 846, 847, 852, 854, 859, 864, 869, 871, 876, 881, 886, 888, 889, 894, 899, 901, 902, 907, 909, 914, 915, 917, 922, 924, 925, 930, 935, 940, 942, 947, 948, 953, 955, 956, 957, 959, 961, 962, 967, 972, 977, 982, 987, 989, 990, 995, 997, 998, 999, 1001, 1003, 1004, 1009, 1014, 1015, 1020, 1025, 1030, 1032, 1034, 1039, 1044, 1045, 1046, 1051, 1052, 1057, 1062, 1063, 1068, 1073, 1078, 1080, 1085, 1090, 1095, 1100, 1101, 1102, 1107, 1112, 1117, 1122, 1127, 1132, 1134, 1139, 1144, 1146, 1147, 1152, 1157, 1162, 1167, 1169, 1170, 1175, 1176, 1181, 1182, 1187, 1192, 1197, 1198, 1203, 1208, 1213, 1215, 1217, 1222, 1224, 1225, 1230, 1232, 1237, 1239, 1244, 1249, 1250, 1251, 1256, 1257, 1262, 1267, 1268, 1273, 1278, 1283, 1285, 1290, 1295, 1300, 1305, 1306, 1308, 1313, 1318, 1320, 1321, 1326, 1331, 1336, 1341, 1343, 1344, 1349, 1350, 1355, 1356, 1361, 1366, 1371, 1372, 1377, 1382, 1387, 1389, 1391, 1396, 1398, 1399, 1404, 1406, 1411, 1412, 1413, 1418, 1419, 1424, 1429, 1430, 1435, 1440, 1445, 1447, 1452, 1457, 1462, 1467, 1468, 1470, 1475, 1480, 1482, 1483, 1488, 1493, 1498, 1503, 1505, 1506, 1511, 1512, 1517, 1518, 1523, 1528, 1533, 1534, 1539, 1544, 1549, 1551, 1553, 1558, 1560, 1561, 1566, 1568, 1573, 1574, 1579, 1580, 1585, 1590, 1595, 1596, 1597, 1602, 1607, 1608, 1609, 1614, 1619, 1620, 1625, 1626, 1627, 1632, 1637, 1642, 1643, 1648, 1650, 1651, 1652, 1657, 1662, 1667, 1668, 1673, 1674, 1675, 1676, 1681, 1686, 1687, 1692, 1693, 1698, 1699, 1704, 1705, 1706, 1711, 1712, 1713, 1718, 1719, 1724, 1725, 1730, 1735, 1736, 1737, 1742, 1743, 1744, 1749, 1754, 1755, 1756, 1761, 1766, 1767, 1772, 1773, 1778, 1783, 1784, 1789, 1790, 1795, 1800, 1801, 1806, 1811, 1812, 1813, 1818, 1819, 1824, 1829, 1834, 1839, 1840, 1845, 1847, 1848, 1849, 1854, 1859, 1864, 1865, 1870, 1871, 1872, 1873, 1878, 1883, 1888, 1889, 1890, 1891, 1896, 1897, 1902, 1907, 1909, 1911, 1916, 1921, 1922, 1927, 1928, 1929, 1934, 1935, 1940, 1942, 1943, 1944, 1949, 1954, 1955, 1956, 1961, 1962, 1963, 1968, 1969, 1974, 1975, 1980, 1985, 1986, 1987, 1992, 1993, 1998, 2003, 2004, 2006, 2011, 2012, 2017, 2022, 2024, 2025, 2027, 2029, 2030, 2035, 2040, 2042, 2047, 2052, 2054, 2059, 2064, 2069, 2074, 2079, 2081, 2086, 2088, 2090, 2095, 2096, 2098, 2100, 2105, 2110, 2112, 2117, 2122, 2123, 2128, 2133, 2138, 2139, 2144, 2149, 2154, 2156, 2161, 2162, 2163, 2168, 2170, 2175, 2177, 2182, 2187, 2188, 2193, 2198, 2203, 2204, 2209, 2214, 2219, 2221, 2223, 2228, 2229, 2234, 2236, 2241, 2243, 2244, 2246, 2247, 2249, 2254, 2255, 2260, 2261, 2262, 2264, 2265, 2266, 2267, 2269, 2274, 2275, 2280, 2282, 2283, 2285, 2286, 2288, 2293, 2294, 2299, 2300, 2301, 2303, 2304, 2305, 2306, 2308, 2313, 2314, 2319, 2321, 2326, 2327, 2332, 2334, 2335, 2340, 2345, 2347, 2348, 2353, 2358, 2360, 2361, 2366, 2371, 2373, 2375, 2377, 2379, 2381, 2383, 2384, 2389, 2390, 2392, 2397, 2402, 2403, 2408, 2410, 2415, 2417, 2422, 2424, 2425, 2426, 2428, 2430, 2431, 2436, 2441, 2442, 2443, 2448, 2449, 2450, 2455, 2460, 2461, 2466, 2471, 2472, 2473, 2478, 2483, 2488, 2489, 2491, 2496, 2497, 2502, 2504, 2505, 2507, 2509, 2514, 2519, 2521, 2526, 2531, 2536, 2537, 2542, 2547, 2552, 2553, 2554, 2555, 2560, 2565, 2567, 2569, 2574, 2576, 2578, 2583, 2588, 2590, 2592, 2597, 2602, 2603, 2608, 2610, 2615, 2617, 2618, 2619, 2621, 2623, 2624, 2629, 2630, 2631, 2636, 2637, 2642, 2647, 2652, 2657, 2658, 2659, 2664, 2669, 2674, 2679, 2684, 2689, 2690, 2695, 2700, 2702, 2704, 2709, 2710, 2715, 2720, 2721, 2726, 2731, 2736, 2741, 2742, 2747, 2753, 2758, 2759, 2760, 2761, 2766, 2771, 2772, 2777, 2782, 2783, 2784, 2789, 2794, 2799, 2800, 2801, 2806, 2811, 2812, 2817, 2818, 2823, 2824, 2826, 2827, 2832, 2833, 2838, 2843, 2844, 2849, 2851, 2856, 2857, 2858, 2863, 2864, 2865, 2870, 2871, 2876, 2877, 2882, 2883, 2884, 2889, 2890, 2895, 2896, 2901, 2902, 2903, 2908, 2909, 2910, 2911 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Boolean|True|6|System.UInt32,System.Int32,MajorFaction,MajorFaction,System.Int32,Empire,System.Int32,System.Int32,Faction,MinorFaction,Amplitude.Utilities.Random,Empire,System.Int32,NodePosition,Faction,System.Int32,Empire,Faction,System.Int32,Empire,Faction,System.Int32,Empire,System.TimeSpan,System.Int32,Empire,DepartmentOfTheInterior,StarSystemNode,NodePosition,Planet,GameEntityGUID,GameEntityGUID,GameEntityGUID,System.Int32,ShipDesignDefinition,ShipDesign,System.Exception,System.Collections.Generic.KeyValuePair`2<Amplitude.StaticString,LuxuryInfo>,Empire",
            "Catch;2574;14;2588;14;-1;System.Exception\nFinally;2684;57;2741;18;-1;"),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "Game/<Launch>c__Iterator6",
            "Game/<Launch>c__Iterator6::MoveNext()",
            "26850EC15CA0A9602DCB1493E5C9AC4773005B768FD4CA3219FB42BA4A3A45A1",
            73656,
            new[] { 0, 1, 6, 7, 8, 9, 14, 15, 36, 41, 42, 43, 48, 49, 54, 59, 64, 65, 70, 72, 73, 74, 79, 84, 85, 90, 95, 96, 101, 106, 107, 112, 117, 118, 123, 128, 129, 130, 135, 140, 141, 142, 147, 152, 153, 158, 159, 164, 165, 166, 171, 172, 177, 182, 187, 188, 193, 195, 196, 197, 202, 207, 208, 209, 214, 215, 216, 221, 222, 227, 228, 233, 238, 239, 240, 245, 246, 247, 252, 257, 258, 259, 264, 269, 270, 275, 276, 281, 286, 287, 292, 293, 298, 303, 304, 305, 310, 311, 316, 321, 326, 327, 332, 334, 335, 336, 341, 346, 347, 348, 353, 354, 355, 360, 361, 366, 367, 372, 377, 378, 379, 384, 385, 390, 395, 400, 401, 406, 407, 412, 417, 418, 419, 420, 425, 426, 431, 436, 437, 438, 439, 440, 445, 446, 451, 452, 457, 458, 463, 464, 469, 470, 475, 476, 481, 482, 487, 488, 490, 495, 496, 501, 502, 503, 505, 510, 511, 512, 517, 519, 520, 521, 523, 525, 526, 531, 536, 537, 542, 543, 544, 545, 546, 547, 548, 553, 558, 559, 560, 565, 566, 567, 572, 573, 574, 575 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Boolean|True|5|System.UInt32,System.Collections.Generic.List`1<FactionTrait/Command>,System.Int32,Empire,System.Int32",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameServerState_LaunchGame",
            "GameServerState_LaunchGame::Begin(System.Object[])",
            "17E9F0CF39CB0F91ECA59E98C3A27A29DC2D6B2BD3A041464CB46875209D134F",
            60534,
            new[] { 0, 1, 2, 7, 8, 13, 18, 19, 24, 25, 31, 36, 41, 42, 47, 52 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|False|8|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameClientState_LaunchGame",
            "GameClientState_LaunchGame::Begin(System.Object[])",
            "D7976FC14C1A65A69EA9357E86AA83407CC64F35AA2D889D683F55B36E56E8A1",
            60044,
            new[] { 0, 1, 2, 7, 8, 13, 18, 23, 28, 33, 38, 43, 44, 49, 54, 59, 64, 65, 70, 71, 72, 73, 74, 79, 80, 81, 86, 91, 96, 101, 102, 107, 112, 117, 122, 127, 132, 137, 142, 147, 148, 153, 154, 155, 160, 165, 166, 171, 176, 177, 178, 183, 184, 189, 190, 191, 196, 197, 203, 208, 213, 214, 219, 224, 229, 234, 235, 240, 245, 246, 251, 256, 261, 266, 267, 272, 277, 282, 283, 288, 293, 298, 303, 308, 313, 314, 319, 324 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|5|Amplitude.Unity.Game.IGameDiagnosticsService",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameServerState_LaunchGame",
            "GameServerState_LaunchGame::GameService_CreateGameComplete(System.Object,Amplitude.Unity.Game.CreateGameCompleteEventArgs)",
            "109148DB24527958BEC896521771F89DF726F69FFE98D9572CCA02A72989EC7E",
            60536,
            new[] { 0, 1, 6, 11, 16, 17, 22, 23, 24, 25, 30, 31, 36, 37, 42, 47, 52, 53, 58, 59, 60, 65, 66, 71, 76, 77, 82, 87, 88, 93, 98, 99, 104, 105, 110, 115, 120, 125, 126, 127, 128, 129, 134, 135, 136, 141, 146, 151, 152, 157, 162, 163, 168, 169, 174, 175, 180, 185, 190, 191, 196, 201 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|5|MainMenuScreen",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameClientState_LaunchGame",
            "GameClientState_LaunchGame::GameService_CreateGameComplete(System.Object,Amplitude.Unity.Game.CreateGameCompleteEventArgs)",
            "CD48BB7BD9BBAAFC4F52AFE2300B81FF9E177BFB01C09CC8319B145AEFB9B2BA",
            60046,
            new[] { 0, 1, 6, 11, 12, 17, 22, 27, 32, 37, 38, 43, 44, 45, 46, 51, 52, 57, 58, 63, 68, 73, 74, 79, 80, 81, 86, 87, 92, 97, 98, 103, 108, 109, 114, 115, 116, 117, 118, 123, 124, 125, 130, 135, 136, 141, 146, 151, 152, 157, 162 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|5|MainMenuScreen",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "Session",
            "Session::Update()",
            "5D170AF06719D105C13D6AEB45E098984DE57B6AD8798108D11A0E5AB2FF0D0E",
            60929,
            new[] { 0, 1, 6, 7, 12, 17, 18, 23, 28, 29, 34, 39, 40, 45, 50, 51, 52, 57, 58, 63, 68, 69, 74, 79, 80, 81, 86, 91, 92, 93, 98, 103, 104, 109, 110, 111, 116, 121, 122, 127, 128, 133, 138, 139, 144, 149, 150, 155, 156, 161, 162, 167, 172, 173, 178, 179, 184, 189, 190, 195, 196, 201, 206, 207, 212, 213, 214, 216, 222, 227, 232, 233, 234, 239, 240, 241, 246, 247, 248, 253, 254, 255, 260, 265, 266, 271, 276, 281, 282, 287, 292, 293, 298, 303, 308, 309, 314, 319, 324, 325, 326, 331, 336, 337, 338, 343, 348, 350, 351, 353, 358, 359, 364, 366, 371, 373, 378, 380, 385, 387, 388, 389, 394, 395, 400, 405, 406, 411, 413, 415, 420, 425, 430, 435, 440, 445, 447, 448, 449, 454, 456, 461, 466, 471, 476, 478, 479, 480, 482, 484, 489, 494, 495, 500, 505 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|6|Amplitude.Unity.View.IViewService,SynchronizationState,System.DateTime,GameServer,GameClient,System.Int32,System.TimeSpan",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameServer",
            "GameServer::Update()",
            "5F27C5D2902B4323C6A448F21D287929E96F3BEE9BED51C327FBB683ACCAF16F",
            60365,
            new[] { 0, 1, 6, 7, 12, 17, 18, 23, 24, 29, 34, 39, 40, 45, 50, 55, 60, 61, 66, 71, 72, 73, 78, 83, 84, 89, 94, 95, 100, 105, 106, 111, 116 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|2|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameClient",
            "GameClient::UpdateMessageBoxAndProcessOrders()",
            "7619483C48F964A0071AE9F28D2FD225A730E49E738002A6F4832544149D86FC",
            59857,
            new[] { 0, 1, 6, 8, 9, 14, 15, 20, 21, 26, 31, 32, 33, 34, 35, 36, 37, 42 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|3|System.Int32",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameServer",
            "GameServer::ProcessMessage(Amplitude.Unity.Messaging.IMessage&,Amplitude.Interop.Steamworks/SteamID&)",
            "EA1A921ED842BA0B2AE4DC3398D3169E22F1AE91FA64F2EC9A9B8E048C6B96D5",
            60370,
            new[] { 0, 1, 2, 7, 12, 13, 18, 23, 24, 25, 26, 31, 32, 33, 38, 39, 56, 57, 62, 63, 80, 81, 86, 91, 92, 97, 102, 103, 108, 113, 114, 119, 124, 129, 134, 135, 140, 141, 142, 143, 144, 149, 154, 155, 156, 157, 158, 163, 168, 173, 174, 179, 180, 185, 186, 187, 192, 194, 199, 204, 209, 210, 211, 212, 217, 218, 219, 224, 225, 230, 235, 236, 237, 238, 243, 244, 245, 246, 251, 252, 253, 258, 259, 264, 265, 266, 267, 272, 277, 282, 283, 288, 293, 298, 299, 300, 305, 310, 311, 316, 321, 326, 327, 332, 333, 334, 335, 340, 345, 350, 351, 352, 357, 362, 363, 364, 369, 370, 371, 376, 377, 382, 387, 388, 389, 390, 395, 396, 401, 406, 411, 412, 417, 418, 419, 420, 421, 426, 431, 432, 437, 438, 439, 444, 445, 446, 451, 452, 457, 462, 463, 468, 473, 478, 480, 485, 490, 491, 496, 497, 498, 503, 505, 510, 512, 517, 519, 520, 525, 530, 532, 534, 539, 544, 545, 546, 551, 556, 558, 559, 564, 566, 567, 572, 573, 574, 575, 576, 577, 582, 583, 588, 593, 598, 600, 605, 607, 612, 614, 616, 621, 623, 628, 629, 634, 636, 637, 639, 644, 646, 651, 656, 661, 663, 669, 674, 675, 680, 681, 682, 687, 689, 691, 692, 694, 695, 697, 702, 703, 708, 713, 718, 719, 724, 725, 726, 727, 728, 733, 738, 739, 740, 741, 743, 748, 753, 754, 759, 764, 766, 768, 773, 775, 777, 779, 781, 786, 787, 788, 793, 798, 800, 802, 831, 836, 841, 842, 847, 848, 849, 850, 851, 856, 861, 862, 867, 872, 877, 878, 883, 884, 885, 887, 892, 893, 894, 895, 896, 897, 902, 907, 908, 913, 918, 920, 926, 931, 936, 937, 942, 943, 948, 949, 950, 955, 960, 965, 966, 967, 968, 973, 978, 983, 984, 985, 990, 995, 996, 997, 1002, 1007, 1008, 1009, 1014, 1015, 1020, 1021, 1022, 1027, 1029, 1034, 1039, 1040, 1041, 1046, 1048, 1050, 1052, 1057, 1062, 1067, 1072, 1073, 1078, 1079, 1080, 1081, 1082, 1087, 1092, 1093, 1098, 1099, 1100, 1105, 1107, 1109, 1114, 1119, 1121, 1126, 1128, 1130, 1151, 1156, 1157, 1162, 1163, 1164, 1169, 1171, 1176, 1181, 1183, 1184, 1189, 1191, 1192, 1197, 1199, 1200, 1205, 1207, 1208, 1213, 1218, 1220, 1221, 1226, 1228, 1229, 1234, 1235, 1236, 1237, 1238, 1239, 1244, 1249, 1250, 1255, 1256, 1257, 1258, 1259, 1264, 1269, 1270, 1275, 1280, 1285, 1286, 1291, 1292, 1294, 1299, 1300, 1301, 1306, 1307, 1312, 1317, 1322, 1327, 1332, 1337, 1338, 1343, 1344, 1345, 1346, 1351, 1352, 1353, 1358, 1363, 1364, 1365, 1370, 1372, 1374, 1379, 1384, 1385, 1390, 1391, 1392, 1394, 1399, 1400, 1405, 1406, 1408, 1413, 1415, 1420, 1422, 1427, 1432, 1437, 1438, 1439, 1444, 1446, 1448, 1453, 1458, 1459, 1464, 1465, 1466, 1468, 1473, 1478, 1479, 1484, 1485, 1486, 1491, 1492, 1493, 1498, 1499, 1500, 1505, 1510, 1511, 1516, 1517, 1518, 1523, 1525, 1530, 1535, 1536, 1537, 1542, 1547, 1549, 1551, 1556, 1557, 1559, 1564, 1566, 1568, 1573, 1574, 1575, 1577, 1578, 1583, 1585, 1586, 1588, 1593, 1594, 1599, 1604, 1605, 1610, 1611, 1613, 1618, 1623, 1628, 1633, 1634, 1639, 1640, 1641, 1642, 1643, 1648, 1649, 1654, 1655, 1656, 1657, 1658, 1663, 1668 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|6|System.Int16,GameClientConnection,GameClientConnection,GameClient,System.String,System.String,Amplitude.Unity.Messaging.Message,GameClientConnection,System.Collections.Generic.Dictionary`2/ValueCollection/Enumerator<System.UInt64,GameClientConnection>,Amplitude.Unity.Messaging.Message,GameClientAuthTicketMessage,Amplitude.Interop.Steamworks/SteamGameServer,System.Byte[],Amplitude.Interop.Steamworks/EBeginAuthSessionResult,GameClientConnection,GameClientPostOrderResponseMessage,GameClientDownloadGameMessage,GameClientDownloadGameMessage/SaveType,GameClientConnection,Amplitude.Unity.Messaging.Message,GameClientDownloadDumpResponseMessage,GameClientDownloadDumpFailureMessage,GameClientConnection,System.String,Amplitude.Unity.Messaging.Message",
            "Finally;600;61;661;14;-1;"),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameServer",
            "GameServer::ISteamServersService_P2PSessionRequest(System.Object,Amplitude.Unity.Steam.P2PSessionRequestEventArgs)",
            "B5E69A13E9F30A051175EEB2530F3E7444579978A7A9B7C08AAAFD70F68EF123",
            60377,
            new[] { 0, 5, 6, 11, 12, 13, 14, 19, 20, 22, 27, 32, 33, 38, 43, 44, 49, 50, 52, 57, 62, 63 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|5|Amplitude.Interop.Steamworks/P2PSessionRequest,Amplitude.Interop.Steamworks/P2PSessionRequest",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameManager",
            "GameManager::TryGetSaveFile(Amplitude.IO.Archive,System.String,System.IO.MemoryStream&,Amplitude.Serialization.SerializationFormat&)",
            "3D57B3440B9AA1E5BB549DAEB2DD37C721E69A7072DF3AA6A2B9B67F12C0CA2C",
            31907,
            new[] { 0, 1, 2, 7, 12, 13, 18, 23, 25, 26, 27, 28, 29, 30, 31, 36, 41, 42, 47, 52, 54, 55, 56, 57, 58, 59, 60, 61, 63, 64, 65, 66 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Boolean|True|3|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameManager",
            "GameManager::SaveGame(System.String,System.String,GameSaveOptions,System.Action`1<System.String>,System.Action`1<System.Exception>)",
            "9AA6A6186C6E9E76D9922AF5CE543F089BDE047D9191E03DB1C8ED79410D7230",
            31912,
            new[] { 0, 1, 6, 11, 16, 21, 22, 23, 28, 29, 30, 35, 36, 37, 42, 47, 52, 57, 58, 59, 64, 65, 66, 71, 72, 77, 82, 87, 88, 89, 94, 99, 100, 105, 106, 111, 116, 117, 118, 123, 128, 129, 134, 135, 136, 137, 138, 139, 144, 145, 146, 147, 152, 153, 158, 159, 160, 165, 170, 171, 172, 177, 178, 179, 184, 189, 191, 192, 193, 195, 196, 201, 202, 204, 205, 207, 209, 214, 219, 221, 223, 228, 230, 232, 237, 242, 244, 249, 254 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|5|System.String,System.String,System.String,System.Int32,System.String,System.Exception",
            "Catch;0;219;219;35;-1;System.Exception"),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "GameManager",
            "GameManager::Save(System.String,GameSaveOptions,System.Action`1<System.String>,System.Action`1<System.Exception>)",
            "2FA77D6781C1E380F148336E586EEB8E0BD1E0479AC2FE1FBA5694EF156B6C3B",
            31922,
            new[] { 0, 2, 7, 12, 17, 18, 23, 24, 25, 30, 31, 33, 38, 39, 40, 45, 46, 51, 56, 57, 58, 63, 68, 73, 74, 75, 80, 81, 86, 87, 92, 93, 94, 95, 100, 101, 106, 107, 112, 117, 118, 123, 124, 125, 130, 131, 136, 141, 142, 147, 152, 154, 160, 165, 166 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|4|Amplitude.Unity.Debug.UnityProfilerSample,IArchiveJobData,Amplitude.WeakReference`1<IAIService>,System.IO.MemoryStream",
            "Finally;12;140;152;14;-1;"),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "Game",
            "Game::SaveGame(IArchiveJobData)",
            "437B0B20AF802B330E04C065EEA41D268DAF140F6BC4BDB1054E0B16FBE386A2",
            31761,
            new[] { 0, 1, 6, 7, 8, 13, 14, 15, 20, 21, 22, 27, 28, 33, 35, 37, 42, 44, 49, 51, 53, 58, 60, 62, 67, 72, 74, 75, 76, 78, 83, 85, 87, 92, 97, 99, 104, 105, 110, 115, 116, 121, 123, 129, 134, 135, 140, 142, 147, 149, 154, 155, 157, 162, 167, 168, 173, 175, 180, 181, 186, 191, 193, 199, 204, 205, 210, 212, 218, 223, 224, 226, 231, 236, 238, 239, 240, 242, 247, 249, 251, 256, 261, 263, 268, 269, 270, 275, 276, 281, 283, 289, 294, 295, 300, 302, 307, 309, 314, 315, 317, 322, 327, 328, 333, 335, 340, 341, 346, 351, 353, 359, 364, 365, 370, 372, 378, 383, 384, 386, 391, 396, 397, 399, 404, 405, 410, 412, 413, 418, 420, 422, 423, 428, 433, 435, 436, 441, 443, 444, 445, 447, 449, 450, 455, 456, 457, 462, 467, 469, 475, 480, 481, 483, 488, 493, 495, 496, 497, 499, 504, 506, 508, 513, 518, 523, 525, 527, 532, 534, 535, 540, 541, 546, 548, 554, 559, 560, 565, 567, 572, 574, 579, 580, 582, 587, 592, 593, 598, 600, 605, 606, 611, 616, 618, 624, 629, 630, 635, 637, 643, 648, 649, 651, 656, 661, 663, 664, 665, 667, 672, 674, 676, 681, 686, 691, 693, 695, 700, 702, 703, 708, 709, 714, 716, 722, 727, 728, 733, 735, 740, 742, 747, 748, 750, 755, 760, 761, 766, 768, 773, 774, 779, 784, 786, 792, 797, 798, 803, 805, 811, 816, 817, 818, 819, 824 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|4|System.IO.MemoryStream,System.IO.MemoryStream,System.IO.MemoryStream,System.IO.MemoryStream,IGameSerializationService,Amplitude.Serialization.SerializationFormat,System.String,Amplitude.Unity.Debug.UnityProfilerSample,Amplitude.Serialization.Serializer,Amplitude.Unity.Debug.UnityProfilerSample,Amplitude.Unity.Debug.UnityProfilerSample,Amplitude.Unity.Debug.UnityProfilerSample,Amplitude.Serialization.Serializer,Amplitude.Unity.Debug.UnityProfilerSample,Amplitude.Unity.Debug.UnityProfilerSample,Amplitude.Unity.Debug.UnityProfilerSample,System.Int32,GameAncillary,Amplitude.Unity.Debug.UnityProfilerSample,Amplitude.Serialization.Serializer,Amplitude.Unity.Debug.UnityProfilerSample,IGameStatisticsManagementService,Amplitude.Unity.Debug.UnityProfilerSample,Amplitude.Unity.Debug.UnityProfilerSample,Amplitude.Serialization.Serializer,Amplitude.Unity.Debug.UnityProfilerSample,IPrismGameService,Amplitude.Unity.Debug.UnityProfilerSample",
            "Finally;97;24;121;14;-1;\nFinally;85;55;140;15;-1;\nFinally;167;24;191;14;-1;\nFinally;72;138;210;14;-1;\nFinally;261;20;281;14;-1;\nFinally;249;51;300;15;-1;\nFinally;327;24;351;14;-1;\nFinally;236;134;370;14;-1;\nFinally;396;71;467;14;-1;\nFinally;518;28;546;14;-1;\nFinally;506;59;565;15;-1;\nFinally;592;24;616;14;-1;\nFinally;493;142;635;14;-1;\nFinally;686;28;714;14;-1;\nFinally;674;59;733;15;-1;\nFinally;760;24;784;14;-1;\nFinally;661;142;803;14;-1;"),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "ArchiveJob",
            "ArchiveJob::.ctor(System.String,IMemoryStreamPool,System.Action`1<System.String>,System.Action`1<System.Exception>)",
            "754B944EA456ECDA2DDFC46031FEE724546545A938A732C6BD055DCBCF38E866",
            13524,
            new[] { 0, 1, 6, 7, 12, 17, 22, 27, 28, 29, 34, 39, 44, 45, 46, 47, 52, 53, 54, 59, 60, 61, 66, 67, 69, 74, 75, 80, 85, 86, 87, 92 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|2|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "ArchiveJob",
            "ArchiveJob::UpdateProcessedProviders(ArchiveJob/DataProviders)",
            "38D99F04216FEA17A7FE72F626CE04B6493295F55857832F7674ED3A48819200",
            13536,
            new[] { 0, 1, 2, 7, 8, 9, 14, 15, 20, 25, 26, 31, 32, 33, 34, 39, 44, 45, 46, 47, 52, 53, 54, 59 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|3|IJobSchedulerService",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "ArchiveJob",
            "ArchiveJob::Run()",
            "0F5558DADDC078A91E1B10BAB4ADAEE1532838BB2C3073A5F2CF718E3CA5A516",
            13538,
            new[] { 0, 1, 6, 11, 12, 17, 22, 27, 28, 33, 38, 43, 44, 49, 54, 55, 56, 57, 62, 67, 72, 73, 74, 79, 84, 85, 90, 91, 92, 97, 98, 99, 100, 105, 106, 107, 112, 113, 118, 119, 121, 126, 127, 132, 133, 138, 140, 142, 147, 148, 153, 154, 155, 156, 161, 162, 163, 168, 173, 174, 175, 180, 181, 182, 183, 184, 185, 186, 191, 196, 201, 206, 207, 212, 213, 218, 219, 220, 225, 230, 235, 236, 241, 246, 247, 248, 253, 258, 259, 264, 269, 270, 275, 280, 281, 286, 287, 292, 297, 302, 304, 305, 310, 315, 316, 321, 323, 328, 333, 338, 339, 344, 349, 351, 356, 361, 362, 367, 368, 369, 374, 375, 376, 381 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|Amplitude.AI.Common.Threading.JobScheduler/JobState|True|5|System.String,Amplitude.IO.Archive,System.Int32,ArchiveJob/Operation,ArchiveJob/Operation,System.Exception",
            "Finally;98;108;206;13;-1;\nCatch;11;291;302;59;-1;System.Exception\nFinally;11;350;361;14;-1;"),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "AIManager",
            "AIManager::SaveInArchiveAsync(IArchiveJobData)",
            "3C1BEDBA935C0EF22AC42749C2C6A36F615DF5BFADEDF53DCC3F345C25373ACC",
            1365,
            new[] { 0, 1, 6, 11, 12, 17, 22, 23, 24, 29, 30, 31, 36, 37, 42 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|False|8|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "AI",
            "AI::SaveInArchiveAsync(IArchiveJobData)",
            "AD1C1FA61A1F6C63FE2BFB38EBDE129849D5B84934E7E51B74A23ED93B91F285",
            1224,
            new[] { 0, 1, 6, 11, 16, 17, 18, 23, 24, 29 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|False|8|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "AISaveRequestController",
            "AISaveRequestController::SaveInArchiveAsync(IArchiveJobData)",
            "699E8D751F5F43C6884E13224C0D3EE68C816CCA411CE213F5DB1A1F86A504B4",
            1292,
            new[] { 0, 1, 6, 11, 16, 17, 18, 23, 28, 29, 30, 35, 36, 41, 46, 47, 52, 53, 54, 59, 64, 69, 74, 75, 76, 81, 82, 87, 88, 89, 94, 95, 96, 97, 98, 99, 100, 105, 110, 115, 120, 121, 126, 127, 128, 133, 138, 143, 148, 149, 154, 159 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|3|System.Int32,Amplitude.AI.Common.IO.ModuleProxy,Amplitude.AI.Common.IO.Messages.SaveContentRequestMessage",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "AISaveRequestController",
            "AISaveRequestController::Update()",
            "BE9F02E8C71BD618AF7B8DD4524ADF40A81EB92FD095279920DB3750BEB49BD0",
            1293,
            new[] { 0, 1, 2, 7, 8, 13, 14, 19, 20, 21, 26, 31, 32, 37, 38, 43, 44, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 64, 69, 74 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|2|System.Int32,AISaveRequestController/SaveRequest",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "AISaveRequestController/SaveRequest",
            "AISaveRequestController/SaveRequest::.ctor(IArchiveJobData,Amplitude.AI.Common.IO.Messages.SaveContentRequestMessage[])",
            "9D9A3C346D7DF6E8DB5ADE97910AAAD149E1EE0198F46B3E1BE0310B90807572",
            1294,
            new[] { 0, 1, 6, 7, 8, 13, 14, 15, 20 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|False|8|",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "AISaveRequestController/SaveRequest",
            "AISaveRequestController/SaveRequest::Process()",
            "62F6B2A08CAA802D9199A055B3CE1056EE5ED00D94613567E7C6DAD224CC94EA",
            1296,
            new[] { 0, 1, 2, 7, 8, 13, 14, 15, 16, 17, 18, 23, 24, 29, 30, 31, 32, 33, 38, 43, 48, 53, 58, 59, 64, 65, 66, 68, 70, 75, 77, 82, 83, 84, 89, 94, 99, 104, 109, 114, 115, 120, 122, 123, 128, 130, 132, 137, 138, 139, 140, 141, 142, 143, 148, 149, 150, 155, 156, 157, 158, 159, 160, 161, 166, 167, 168, 173, 174, 179, 180, 185 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|3|System.Int32,Amplitude.AI.Common.IO.Messages.SaveContentRequestMessage,System.Int32,System.String,System.IO.MemoryStream,System.String",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "DepartmentOfTheTreasury",
            "DepartmentOfTheTreasury::TryTransferResources(Amplitude.Unity.Simulation.SimulationObject,Amplitude.StaticString,System.Single,System.Boolean)",
            "8695B992251B41AAF0B8241EB6E7D7963708E2C104406539E32C31AE28E8C0CD",
            17989,
            new[] { 0, 1, 6, 7, 9, 14, 19, 24, 25, 30, 31, 32, 33, 34, 35, 37, 39, 44, 49, 54, 55, 60, 61, 62, 63, 64, 65, 66, 67, 69, 74 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Boolean|True|6|ResourceDefinition,Amplitude.Unity.Simulation.SimulationObject,ResourceLocationDefinition",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "DepartmentOfTheTreasury",
            "DepartmentOfTheTreasury::TransferResources(Amplitude.Unity.Simulation.SimulationObject,ResourceDefinition,ResourceLocationDefinition,System.Single,System.Boolean)",
            "A5C19BDB5ED35086786868ABEE22B12ED72D6DE78EF6B3734A87D911D2088BED",
            18005,
            new[] { 0, 2, 7, 12, 13, 14, 15, 20, 25, 26, 31, 36, 41, 46, 51, 53, 58, 59, 60, 61, 62, 64, 69, 70, 71, 76, 81, 86, 91, 96, 97, 98, 99, 104, 109, 110, 111, 112, 113, 115, 120, 125, 126, 127, 128, 129, 131, 136, 137, 138, 139, 140, 141, 143, 148, 153, 154, 155, 156, 157, 162, 167, 168, 169, 174, 179, 180, 185, 186, 191, 196, 197, 198, 199, 204, 209, 214, 219, 220, 225, 230, 231, 232, 233, 234, 239, 240, 245, 247, 248, 253, 254, 259, 260, 261, 262, 267, 268, 270, 271, 276, 277 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Boolean|True|6|Amplitude.Unity.Simulation.SimulationProperty",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "DepartmentOfTheTreasury",
            "DepartmentOfTheTreasury::IsTransferOfResourcePossible(Amplitude.Unity.Simulation.SimulationObject,ResourceDefinition,ResourceLocationDefinition,System.Single&)",
            "124837AAF7E2F55630426F328E3695F45EF85AC71917CD5E34C4E65E763CA023",
            18015,
            new[] { 0, 1, 2, 7, 12, 13, 14, 19, 24, 25, 30, 31, 36, 41, 42, 43, 44, 45, 50, 55, 56, 57, 58, 63, 68, 69, 70, 75, 76, 81, 86, 91, 92, 93, 98, 99, 104, 109, 114, 116, 118, 119, 124, 129, 130, 135, 137, 138, 139, 140, 142, 143, 145, 146, 148, 153, 155, 156, 158, 159, 164, 165, 170, 175, 176, 177 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Boolean|True|5|Amplitude.Unity.Simulation.SimulationProperty,Amplitude.Unity.Simulation.SimulationProperty,Amplitude.Unity.Simulation.SimulationProperty,System.Single,System.Single",
            string.Empty),

        new BoundMethod(
            "Assembly-CSharp.dll",
            "DepartmentOfTheTreasury",
            "DepartmentOfTheTreasury::OnResourcePropertyChange(ResourceDefinition,Amplitude.StaticString,Amplitude.Unity.Simulation.SimulationObject,System.Single,System.Boolean)",
            "65432858BBD2E31BC27CCEEBA59F43E4198812710ECB861A9DB4FF4C2C6F4925",
            18016,
            new[] { 0, 1, 6, 11, 16, 17, 18, 19, 24, 25, 30, 31, 32, 33, 34, 39, 44, 45, 46, 51, 53, 54, 55, 56, 58, 63, 64, 69, 71, 72, 74, 75, 80, 81, 83, 88, 90, 91, 93, 94, 99, 101, 102, 104, 109, 111, 116, 118, 123, 128, 130, 131, 133, 135, 137, 142, 144, 149, 154, 155, 157, 162, 163, 165, 170, 171, 173, 178, 183, 188, 189, 194, 195, 196, 198, 203, 204, 209, 211, 212, 213, 215, 217, 219, 224, 225, 226, 231, 233, 234, 235, 237, 239, 240, 245, 246, 247, 252, 253, 254, 255, 256, 257, 258, 263, 264, 265, 270, 271, 273, 278, 279, 280, 282, 287, 292, 294, 295, 296, 298, 300, 301, 306, 311, 312, 317, 318, 323, 328, 330, 335, 336, 341, 342, 343, 344, 345, 347, 352, 357, 359, 364, 369, 370, 375, 380, 385, 390, 391, 396, 401, 406, 408, 409, 414, 419, 424, 426, 428, 430, 435, 436, 441, 446, 448, 453, 454, 459, 460, 465, 466, 471, 472, 477, 478, 483, 484, 489, 490, 491, 496, 498, 500, 505, 510, 512, 514, 519, 524, 526, 528, 533, 534, 539, 540, 545, 547, 548, 553, 554, 559, 564, 569, 574, 576, 577, 582, 583, 588, 593, 598 },
            "38ab6310-19ea-47a4-a659-8934920b7719",
            "instance|System.Void|True|6|System.Collections.Generic.List`1<Amplitude.Unity.Simulation.SimulationDescriptor>,System.Int32,ResourceDefinition/ResourceConditionalDescriptorGroup,System.Boolean,System.Int32,ResourceDefinition/ResourceConditionalDescriptorDefinition,System.Boolean,Amplitude.Unity.Framework.IDatabase`1<Amplitude.Unity.Simulation.SimulationDescriptor>,System.Int32,Amplitude.Unity.Simulation.SimulationDescriptorReference,Amplitude.Unity.Simulation.SimulationDescriptor,System.Int32,System.Single,System.Single,System.Single,Amplitude.Unity.Event.IEventService",
            string.Empty),

        new BoundMethod(
            "Amplitude.dll",
            "Amplitude.IO.Archive",
            "Amplitude.IO.Archive::Open(System.String,Amplitude.IO.ArchiveMode)",
            "1D903D52C70EDE076D60675894C6AA957B389BB0ACC3A72BB5B3F676AF52117A",
            98,
            new[] { 0, 1, 2, 3, 5, 7, 20, 22, 23, 28, 30, 31, 32, 33, 38, 39, 40, 45, 46, 47, 48, 53, 54, 55, 57, 58, 63, 65, 66, 67, 68, 73, 74, 75, 80, 82, 84, 85, 90, 92, 93, 95, 96, 101, 102, 103, 105, 110, 112, 114, 115, 120, 122, 124, 126, 127, 128 },
            "7312b698-f768-4294-b631-26017d43b7b9",
            "static|Amplitude.IO.Archive|True|3|ICSharpCode.SharpZipLib.Zip.ZipFile,System.IO.FileStream,ICSharpCode.SharpZipLib.Zip.ZipFile,System.IO.FileStream,ICSharpCode.SharpZipLib.Zip.ZipFile,Amplitude.IO.Archive,Amplitude.IO.Archive,Amplitude.IO.ArchiveMode",
            string.Empty),

        new BoundMethod(
            "Amplitude.dll",
            "Amplitude.IO.Archive",
            "Amplitude.IO.Archive::TryGet(System.String,System.IO.MemoryStream&)",
            "1796331920027EA27B4174FFF6D4654E912161F98B7C4B191810EC3A4A3E5A5B",
            102,
            new[] { 0, 1, 2, 3, 4, 9, 11, 12, 13, 14, 19, 20, 25, 26, 27, 29, 30, 31, 32, 37, 38, 39, 44, 45, 50, 51, 52, 57, 58, 59, 60, 61, 66, 67 },
            "7312b698-f768-4294-b631-26017d43b7b9",
            "instance|System.Boolean|True|2|ICSharpCode.SharpZipLib.Zip.ZipEntry",
            string.Empty),

        new BoundMethod(
            "Amplitude.dll",
            "Amplitude.IO.Archive",
            "Amplitude.IO.Archive::Dispose()",
            "06A1381FCABA6DC60AECDAC785104EC520B007D3263F680B3AAD239040E40F8C",
            103,
            new[] { 0, 1, 2, 7 },
            "7312b698-f768-4294-b631-26017d43b7b9",
            "instance|System.Void|False|8|",
            string.Empty),

        new BoundMethod(
            "Amplitude.dll",
            "Amplitude.IO.Archive",
            "Amplitude.IO.Archive::Dispose(System.Boolean)",
            "550CE4E84D1C5DE7D2A86F5C391B5A05D40C2E8D6A89A3319A4D37D30BFE32CD",
            105,
            new[] { 0, 1, 6, 8, 9, 14, 19, 20, 21, 26 },
            "7312b698-f768-4294-b631-26017d43b7b9",
            "instance|System.Void|False|8|",
            string.Empty),
    };
}
