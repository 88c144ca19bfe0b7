/*
 * Builds the catalogue of registry-backed Windows tweaks, marks entries unavailable for the
 * running edition or build, and applies, restores and reports them through compare-then-write
 * registry updates. GetAllTweaks joins the local definitions with those from TweakCatalog and
 * PowerSettings and passes each through Normalize. Callers check GetStatusReason or GetBlockReason
 * before ApplyOptimizationRecord or RestoreOptimizedValue change a value. Before a change, the
 * prior state is saved under a per-tweak snapshot key in the tweak's own hive, unless it already
 * matches the stored one; DirectSnapshotState reads it back, falling back to a backup text file.
 * Registry writes go through SetRegistryValueSafely, and applied changes are appended to a UTF-8
 * log that LoadTweakGuardData parses again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using RustCompanion;
using App.Text;
using App2;
using TweakGuard;

namespace App
{
    /// <summary>
    /// The class has no mutable static fields, so nothing is cached: every call re-reads the
    /// registry, the backup file and the log file.
    /// </summary>
    internal static class TweakService
    {
        private const string Snapshots = @"Software\WELLANO\TweakSnapshots";

        /// <summary>
        /// The data folder is recomputed on each access from the per-user LocalApplicationData
        /// folder. It is only created by AppendLog, so readers must check that their files exist
        /// first.
        /// </summary>
        private static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LoadText606());
        /// <summary>
        /// Holds plain text lines that ReadBackupValue searches by tweak id. It is the fallback
        /// source for a tweak's original value when no registry snapshot key holds one.
        /// </summary>
        private static string BackupFile => Path.Combine(DataFolder, StringTable.GetCachedString1532());
        /// <summary>
        /// Append-only history written by AppendLog and parsed by LoadTweakGuardData. Its line
        /// format and the regex in that method must stay in step.
        /// </summary>
        private static string LogFile => Path.Combine(DataFolder, StringTable.LoadText607());

        /// <summary>
        /// Builds a fresh list on every call, and Normalize and EditionTweak read the registry
        /// while doing so. Lookups such as FindTweakById therefore see the current edition and key
        /// state, but each one pays the cost of building the whole catalogue.
        /// </summary>
        public static List<SettingDefinition> GetAllTweaks()
        {
            var definitions = new List<SettingDefinition>();
            // Tweak arguments are positional: id, category, name, description, effect, registry
            // path, value name, enabled value, disabled value, requires-admin, requires-restart,
            // gaming-profile flag, risk. Here the enabled value is DWord 0 and the disabled value
            // is DWord 1, and requires-admin puts the value under LocalMachine instead of
            // CurrentUser.
            definitions.Add(Tweak(StringTable.GetCachedString363(), StringTable.GetCachedString1323(), StringTable.GetCachedString1533(), StringTable.GetCachedString1534(), StringTable.GetCachedString1535(), StringTable.GetCachedString1536(), StringTable.GetCachedString1537(), 0, 1, true, true, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString865(), StringTable.GetCachedString1323(), StringTable.GetCachedString1538(), StringTable.GetCachedString1539(), StringTable.GetCachedString1540(), StringTable.GetCachedString1541(), StringTable.GetCachedString1044(), 0, 1, false, false, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString867(), StringTable.GetCachedString1323(), StringTable.GetCachedString1542(), StringTable.GetCachedString1543(), StringTable.GetCachedString1544(), StringTable.GetCachedString1545(), StringTable.GetCachedString1045(), 1, 0, false, false, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString362(), StringTable.GetCachedString1323(), StringTable.GetCachedString1546(), StringTable.GetCachedString1547(), StringTable.GetCachedString1548(), StringTable.GetCachedString1549(), StringTable.GetCachedString1550(), 0, 1, true, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString870(), StringTable.GetCachedString1323(), StringTable.GetCachedString1551(), StringTable.GetCachedString1552(), StringTable.GetCachedString1553(), StringTable.GetCachedString1554(), StringTable.GetCachedString1555(), 1, 0, true, true, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString872(), StringTable.GetCachedString1323(), StringTable.GetCachedString1556(), StringTable.GetCachedString1557(), StringTable.GetCachedString1558(), StringTable.GetCachedString1559(), StringTable.GetCachedString1472(), 4, 2, true, true, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString874(), StringTable.GetCachedString1323(), StringTable.GetCachedString1560(), StringTable.GetCachedString1561(), StringTable.GetCachedString1562(), StringTable.GetCachedString1563(), StringTable.GetCachedString1564(), 0, 1, false, false, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.LoadText724(), StringTable.GetCachedString1323(), StringTable.GetCachedString1565(), StringTable.GetCachedString1566(), StringTable.GetCachedString1567(), StringTable.GetCachedString1568(), StringTable.GetCachedString1569(), 0, 1, false, false, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString877(), StringTable.GetCachedString1323(), StringTable.GetCachedString1570(), StringTable.GetCachedString1571(), StringTable.GetCachedString1572(), StringTable.GetCachedString1573(), StringTable.GetCachedString1574(), 1, 0, true, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString361(), StringTable.GetCachedString1323(), StringTable.GetCachedString1575(), StringTable.GetCachedString1576(), StringTable.GetCachedString1577(), StringTable.GetCachedString1578(), StringTable.GetCachedString1579(), 1, 0, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString880(), StringTable.GetCachedString1323(), StringTable.GetCachedString1580(), StringTable.GetCachedString1581(), StringTable.GetCachedString1582(), StringTable.GetCachedString1583(), StringTable.GetCachedString1584(), 0, 1, false, false, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString882(), StringTable.GetCachedString1323(), StringTable.GetCachedString1585(), StringTable.GetCachedString1586(), StringTable.GetCachedString1587(), StringTable.GetCachedString1588(), StringTable.GetCachedString1589(), 0, 1, true, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString884(), StringTable.GetCachedString1323(), StringTable.GetCachedString1590(), StringTable.GetCachedString1591(), StringTable.GetCachedString1592(), StringTable.GetCachedString1593(), StringTable.GetCachedString1594(), 0, 1, false, false, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString886(), StringTable.GetCachedString1323(), StringTable.GetCachedString1595(), StringTable.GetCachedString1596(), StringTable.GetCachedString1597(), StringTable.GetCachedString1598(), StringTable.GetCachedString1599(), 0, 1, false, false, false, StringTable.LoadText576()));
            // Passing RegistryValueKind.String makes both values string data. GetConflictReason
            // reports any existing value of another kind as a conflict, and DirectSnapshotState
            // keeps backup text for such entries as raw text instead of parsing a number.
            definitions.Add(Tweak(StringTable.GetCachedString888(), StringTable.GetCachedString1323(), StringTable.GetCachedString1600(), StringTable.GetCachedString1601(), StringTable.GetCachedString1602(), StringTable.GetCachedString1603(), StringTable.GetCachedString1604(), StringTable.GetCachedString60(), StringTable.GetCachedString23(), false, false, false, StringTable.LoadText576(), RegistryValueKind.String));
            definitions.Add(Tweak(StringTable.GetCachedString890(), StringTable.GetCachedString1323(), StringTable.GetCachedString1605(), StringTable.GetCachedString1606(), StringTable.GetCachedString1607(), StringTable.GetCachedString1603(), StringTable.GetCachedString1608(), StringTable.GetCachedString60(), StringTable.GetCachedString23(), false, false, false, StringTable.LoadText576(), RegistryValueKind.String));
            definitions.Add(Tweak(StringTable.GetCachedString892(), StringTable.GetCachedString1323(), StringTable.GetCachedString1609(), StringTable.GetCachedString1610(), StringTable.GetCachedString1611(), StringTable.GetCachedString1612(), StringTable.GetCachedString1613(), 0, 1, true, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString894(), StringTable.GetCachedString1323(), StringTable.GetCachedString1614(), StringTable.GetCachedString1615(), StringTable.GetCachedString1616(), StringTable.GetCachedString1549(), StringTable.GetCachedString1617(), 0, 1, true, true, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString896(), StringTable.GetCachedString1323(), StringTable.GetCachedString1618(), StringTable.GetCachedString1619(), StringTable.GetCachedString1620(), StringTable.GetCachedString1621(), StringTable.GetCachedString1622(), 0, 1, false, true, false, StringTable.LoadText576()));
            // Entries built by UnavailableTweak have no registry path or values. They are listed
            // with their reason but never pass FindTweakById, IsEnabled or ApplyTweakById.
            definitions.Add(UnavailableTweak(StringTable.GetCachedString1623(), StringTable.GetCachedString1323(), StringTable.GetCachedString1624(), StringTable.GetCachedString1625(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString1626(), StringTable.GetCachedString1323(), StringTable.GetCachedString1627(), StringTable.GetCachedString1628(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString1629(), StringTable.GetCachedString1323(), StringTable.GetCachedString1630(), StringTable.GetCachedString1631(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString360(), StringTable.GetCachedString1323(), StringTable.GetCachedString1632(), StringTable.GetCachedString1633(), StringTable.LoadText577()));
            // The gaming-profile flag is the twelfth argument, true here and on the other entries
            // in this category that set it. It is stored as SettingDefinition.Game.
            definitions.Add(Tweak(StringTable.GetCachedString898(), StringTable.GetCachedString852(), StringTable.GetCachedString1634(), StringTable.GetCachedString1635(), StringTable.GetCachedString1636(), StringTable.GetCachedString1637(), StringTable.GetCachedString1638(), 0, 1, false, false, true, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString900(), StringTable.GetCachedString852(), StringTable.GetCachedString1639(), StringTable.GetCachedString1640(), StringTable.GetCachedString1641(), StringTable.GetCachedString1642(), StringTable.GetCachedString1643(), 1, 0, true, true, true, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString902(), StringTable.GetCachedString852(), StringTable.GetCachedString1644(), StringTable.GetCachedString1645(), StringTable.GetCachedString1646(), StringTable.GetCachedString1647(), StringTable.GetCachedString1648(), 6, 2, true, true, true, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString904(), StringTable.GetCachedString852(), StringTable.GetCachedString1649(), StringTable.GetCachedString1650(), StringTable.GetCachedString1651(), StringTable.GetCachedString1652(), StringTable.GetCachedString1653(), 1, 0, false, false, true, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString906(), StringTable.GetCachedString852(), StringTable.GetCachedString1654(), StringTable.GetCachedString1655(), StringTable.GetCachedString1656(), StringTable.GetCachedString1657(), StringTable.GetCachedString1658(), 1, 0, false, true, true, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.LoadText726(), StringTable.GetCachedString852(), StringTable.GetCachedString1659(), StringTable.GetCachedString1660(), StringTable.GetCachedString1661(), StringTable.GetCachedString1662(), StringTable.GetCachedString1663(), 2, 1, true, true, true, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString909(), StringTable.GetCachedString852(), StringTable.GetCachedString1664(), StringTable.GetCachedString1665(), StringTable.GetCachedString1666(), StringTable.GetCachedString1667(), StringTable.GetCachedString1668(), 0, 1, false, false, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString911(), StringTable.GetCachedString852(), StringTable.GetCachedString1669(), StringTable.GetCachedString1670(), StringTable.GetCachedString1671(), StringTable.GetCachedString1672(), StringTable.GetCachedString1673(), 2, 0, false, false, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString913(), StringTable.GetCachedString852(), StringTable.GetCachedString1674(), StringTable.GetCachedString1675(), StringTable.GetCachedString1676(), StringTable.GetCachedString1677(), StringTable.GetCachedString1678(), 1, 0, false, false, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString915(), StringTable.GetCachedString852(), StringTable.GetCachedString1679(), StringTable.GetCachedString1680(), StringTable.GetCachedString1681(), StringTable.GetCachedString1682(), StringTable.GetCachedString1472(), 4, 2, true, true, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString917(), StringTable.GetCachedString852(), StringTable.GetCachedString1683(), StringTable.GetCachedString1684(), StringTable.GetCachedString1685(), StringTable.GetCachedString1686(), StringTable.GetCachedString1472(), 4, 2, true, true, false, StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.LoadText375(), StringTable.GetCachedString852(), StringTable.GetCachedString1687(), StringTable.GetCachedString1688(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.LoadText376(), StringTable.GetCachedString852(), StringTable.GetCachedString1689(), StringTable.GetCachedString1690(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.LoadText379(), StringTable.GetCachedString852(), StringTable.GetCachedString1691(), StringTable.GetCachedString1692(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.LoadText378(), StringTable.GetCachedString852(), StringTable.LoadText412(), StringTable.GetCachedString1693(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.LoadText380(), StringTable.GetCachedString852(), StringTable.GetCachedString1694(), StringTable.GetCachedString1695(), StringTable.LoadText576()));
            definitions.Add(UnavailableTweak(StringTable.LoadText381(), StringTable.GetCachedString852(), StringTable.GetCachedString1696(), StringTable.GetCachedString1697(), StringTable.LoadText576()));
            // The enabled value is the boxed int -1. SameAs comparisons and the text from
            // GpuEntry.Describe are what later match it against the live registry value.
            definitions.Add(Tweak(StringTable.GetCachedString919(), StringTable.GetCachedString1324(), StringTable.GetCachedString1698(), StringTable.GetCachedString1699(), StringTable.GetCachedString1700(), StringTable.GetCachedString1701(), StringTable.GetCachedString1702(), -1, 10, true, true, true, StringTable.LoadText577()));
            // Enabled is 32 and disabled is 0. GetConflictReason and RestoreOptimizedValue refuse
            // to overwrite any other DWord found for this id.
            definitions.Add(Tweak(StringTable.GetCachedString921(), StringTable.GetCachedString1324(), StringTable.GetCachedString1703(), StringTable.GetCachedString1704(), StringTable.GetCachedString1705(), StringTable.GetCachedString1706(), StringTable.GetCachedString1707(), 32, 0, true, true, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString923(), StringTable.GetCachedString1324(), StringTable.GetCachedString1708(), StringTable.GetCachedString1709(), StringTable.GetCachedString1710(), StringTable.GetCachedString1711(), StringTable.GetCachedString1712(), 0, 1, true, true, false, StringTable.LoadText577()));
            // Besides the enabled DWord 1, MatchesEnabledValue also treats DWord 3 as enabled for
            // this id.
            definitions.Add(Tweak(StringTable.GetCachedString925(), StringTable.GetCachedString1324(), StringTable.GetCachedString1713(), StringTable.GetCachedString1714(), StringTable.GetCachedString1715(), StringTable.GetCachedString1716(), StringTable.GetCachedString1717(), 1, 0, true, true, false, StringTable.LoadText576()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString367(), StringTable.GetCachedString1324(), StringTable.GetCachedString1718(), StringTable.GetCachedString1719(), StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString927(), StringTable.GetCachedString1325(), StringTable.GetCachedString1720(), StringTable.GetCachedString1721(), StringTable.GetCachedString1722(), StringTable.GetCachedString1723(), StringTable.GetCachedString1724(), 1, 0, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString929(), StringTable.GetCachedString1325(), StringTable.GetCachedString1725(), StringTable.GetCachedString1726(), StringTable.GetCachedString1722(), StringTable.GetCachedString1727(), StringTable.GetCachedString1728(), 0, 1, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString931(), StringTable.GetCachedString1325(), StringTable.GetCachedString1729(), StringTable.GetCachedString1730(), StringTable.GetCachedString1661(), StringTable.GetCachedString1731(), StringTable.GetCachedString1732(), 1, 0, true, true, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString933(), StringTable.GetCachedString1325(), StringTable.GetCachedString1733(), StringTable.GetCachedString1734(), StringTable.GetCachedString1735(), StringTable.GetCachedString1736(), StringTable.GetCachedString1737(), 2, 4, true, true, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString935(), StringTable.GetCachedString1325(), StringTable.GetCachedString1738(), StringTable.GetCachedString1739(), StringTable.GetCachedString1740(), StringTable.GetCachedString1741(), StringTable.GetCachedString1742(), 1, 0, true, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.LoadText722(), StringTable.GetCachedString1325(), StringTable.GetCachedString1743(), StringTable.GetCachedString1744(), StringTable.GetCachedString1745(), StringTable.GetCachedString1746(), StringTable.GetCachedString1747(), 0, 1, false, false, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString938(), StringTable.GetCachedString1325(), StringTable.GetCachedString1748(), StringTable.GetCachedString1749(), StringTable.GetCachedString1750(), StringTable.GetCachedString1751(), StringTable.GetCachedString1752(), StringTable.GetCachedString1753(), StringTable.GetCachedString1754(), false, false, false, StringTable.LoadText576(), RegistryValueKind.String));
            definitions.Add(Tweak(StringTable.GetCachedString940(), StringTable.GetCachedString1325(), StringTable.GetCachedString1755(), StringTable.GetCachedString1756(), StringTable.GetCachedString1757(), StringTable.GetCachedString1751(), StringTable.GetCachedString1758(), StringTable.GetCachedString1759(), StringTable.GetCachedString1760(), false, false, false, StringTable.LoadText577(), RegistryValueKind.String));
            definitions.Add(Tweak(StringTable.GetCachedString942(), StringTable.GetCachedString1325(), StringTable.GetCachedString1761(), StringTable.GetCachedString1762(), StringTable.GetCachedString1763(), StringTable.GetCachedString1764(), StringTable.GetCachedString1765(), 0, 1, true, true, false, StringTable.LoadText576()));
            // Whether this entry is available is decided when the catalogue is built, from the
            // edition and build values read inside EditionTweak.
            definitions.Add(EditionTweak(StringTable.GetCachedString1766(), StringTable.GetCachedString1767(), StringTable.GetCachedString1768(), 1024));
            definitions.Add(EditionTweak(StringTable.GetCachedString1769(), StringTable.GetCachedString1770(), StringTable.GetCachedString1771(), 5));
            definitions.Add(Tweak(StringTable.GetCachedString944(), StringTable.GetCachedString1325(), StringTable.GetCachedString1772(), StringTable.GetCachedString1773(), StringTable.GetCachedString1774(), StringTable.GetCachedString1775(), StringTable.GetCachedString1776(), 0, 1, true, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString946(), StringTable.GetCachedString1325(), StringTable.GetCachedString1777(), StringTable.GetCachedString1778(), StringTable.GetCachedString1779(), StringTable.GetCachedString1621(), StringTable.GetCachedString1780(), 0, 1, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString948(), StringTable.GetCachedString1325(), StringTable.GetCachedString1781(), StringTable.GetCachedString1782(), StringTable.GetCachedString1783(), StringTable.GetCachedString1621(), StringTable.GetCachedString1784(), 1, 2, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString950(), StringTable.GetCachedString1325(), StringTable.GetCachedString1785(), StringTable.GetCachedString1786(), StringTable.GetCachedString1787(), StringTable.GetCachedString1788(), StringTable.GetCachedString1789(), 0, 1, true, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString952(), StringTable.GetCachedString1325(), StringTable.GetCachedString1790(), StringTable.GetCachedString1791(), StringTable.GetCachedString1792(), StringTable.GetCachedString1793(), StringTable.GetCachedString1794(), 1, 0, false, false, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString954(), StringTable.GetCachedString1325(), StringTable.GetCachedString1795(), StringTable.GetCachedString1796(), StringTable.GetCachedString1797(), StringTable.GetCachedString1798(), StringTable.GetCachedString1799(), 0, 1, false, false, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString956(), StringTable.GetCachedString1325(), StringTable.GetCachedString1800(), StringTable.GetCachedString1801(), StringTable.GetCachedString1802(), StringTable.GetCachedString1803(), StringTable.GetCachedString1804(), 0, 1, false, false, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString958(), StringTable.GetCachedString1325(), StringTable.GetCachedString1805(), StringTable.GetCachedString1806(), StringTable.GetCachedString1807(), StringTable.GetCachedString1716(), StringTable.GetCachedString1808(), 1, 0, true, true, false, StringTable.LoadText576()));
            // Entries whose disabled value is the marker string from GetCachedString1813 are
            // turned off by deleting the value: GetDisabledRegistryValue maps that marker to a
            // non-existent state.
            definitions.Add(Tweak(StringTable.GetCachedString960(), StringTable.GetCachedString1325(), StringTable.GetCachedString1809(), StringTable.GetCachedString1810(), StringTable.GetCachedString1811(), StringTable.GetCachedString1812(), StringTable.GetCachedString38(), StringTable.GetCachedString38(), StringTable.GetCachedString1813(), false, true, false, StringTable.LoadText576(), RegistryValueKind.String));
            definitions.Add(Tweak(StringTable.GetCachedString962(), StringTable.GetCachedString1325(), StringTable.GetCachedString1814(), StringTable.GetCachedString1815(), StringTable.GetCachedString1816(), StringTable.GetCachedString1621(), StringTable.GetCachedString1817(), 0, 1, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString964(), StringTable.GetCachedString1325(), StringTable.GetCachedString1818(), StringTable.GetCachedString1819(), StringTable.GetCachedString1820(), StringTable.GetCachedString1821(), StringTable.GetCachedString1822(), 0, 1, true, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString966(), StringTable.GetCachedString1325(), StringTable.GetCachedString1823(), StringTable.GetCachedString1824(), StringTable.GetCachedString1825(), StringTable.GetCachedString1826(), StringTable.GetCachedString1827(), 0, 10000, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString968(), StringTable.GetCachedString1325(), StringTable.GetCachedString1828(), StringTable.GetCachedString1829(), StringTable.GetCachedString1830(), StringTable.GetCachedString1831(), StringTable.GetCachedString1832(), 1, 0, false, false, false, StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString357(), StringTable.GetCachedString1325(), StringTable.GetCachedString1833(), StringTable.GetCachedString1834(), StringTable.LoadText577()));
            // Entries with the LoadText578 risk level are excluded by FindTweakById. The
            // record-based apply and restore paths therefore cannot reach them even if they become
            // available.
            definitions.Add(UnavailableTweak(StringTable.GetCachedString1835(), StringTable.GetCachedString1325(), StringTable.GetCachedString1836(), StringTable.GetCachedString1837(), StringTable.LoadText578()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString359(), StringTable.GetCachedString1325(), StringTable.GetCachedString1838(), StringTable.GetCachedString1839(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString364(), StringTable.GetCachedString1325(), StringTable.GetCachedString1840(), StringTable.GetCachedString1841(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString368(), StringTable.GetCachedString1325(), StringTable.GetCachedString1842(), StringTable.GetCachedString1843(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString1844(), StringTable.GetCachedString1325(), StringTable.GetCachedString1845(), StringTable.GetCachedString1846(), StringTable.LoadText576()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString358(), StringTable.GetCachedString1325(), StringTable.GetCachedString1847(), StringTable.GetCachedString1848(), StringTable.LoadText578()));
            definitions.Add(Tweak(StringTable.GetCachedString970(), StringTable.GetCachedString1326(), StringTable.GetCachedString1849(), StringTable.GetCachedString1850(), StringTable.GetCachedString1851(), StringTable.GetCachedString1852(), StringTable.GetCachedString1853(), 0, 1, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString972(), StringTable.GetCachedString1326(), StringTable.GetCachedString1854(), StringTable.GetCachedString1855(), StringTable.GetCachedString1676(), StringTable.GetCachedString54(), StringTable.GetCachedString1856(), 0, 1, false, false, true, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString974(), StringTable.GetCachedString1326(), StringTable.GetCachedString1857(), StringTable.GetCachedString1858(), StringTable.GetCachedString1859(), StringTable.GetCachedString1860(), StringTable.GetCachedString1861(), StringTable.GetCachedString23(), StringTable.GetCachedString60(), false, false, true, StringTable.LoadText576(), RegistryValueKind.String));
            definitions.Add(Tweak(StringTable.GetCachedString976(), StringTable.GetCachedString1326(), StringTable.GetCachedString1862(), StringTable.GetCachedString1863(), StringTable.GetCachedString1864(), StringTable.GetCachedString1865(), StringTable.GetCachedString1866(), 0, 1, true, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString978(), StringTable.GetCachedString1326(), StringTable.GetCachedString1867(), StringTable.GetCachedString1868(), StringTable.GetCachedString1869(), StringTable.GetCachedString1870(), StringTable.GetCachedString1871(), 0, 1, true, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString980(), StringTable.GetCachedString1326(), StringTable.GetCachedString1872(), StringTable.GetCachedString1873(), StringTable.GetCachedString1874(), StringTable.GetCachedString1652(), StringTable.GetCachedString1875(), 0, 1, false, false, true, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString982(), StringTable.GetCachedString1326(), StringTable.GetCachedString1876(), StringTable.GetCachedString1877(), StringTable.GetCachedString1878(), StringTable.GetCachedString1879(), StringTable.GetCachedString1880(), 0, 1, true, true, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString984(), StringTable.GetCachedString1326(), StringTable.GetCachedString1881(), StringTable.GetCachedString1882(), StringTable.GetCachedString1883(), StringTable.GetCachedString1884(), StringTable.GetCachedString1885(), 1, 0, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString986(), StringTable.GetCachedString1326(), StringTable.GetCachedString1886(), StringTable.GetCachedString1887(), StringTable.GetCachedString1888(), StringTable.GetCachedString1889(), StringTable.GetCachedString1890(), 0, 1, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString988(), StringTable.GetCachedString1326(), StringTable.GetCachedString1891(), StringTable.GetCachedString1892(), StringTable.GetCachedString1893(), StringTable.GetCachedString1621(), StringTable.GetCachedString1894(), 0, 1, false, true, false, StringTable.LoadText577()));
            definitions.Add(Tweak(StringTable.GetCachedString990(), StringTable.GetCachedString1326(), StringTable.GetCachedString1895(), StringTable.GetCachedString1896(), StringTable.GetCachedString1897(), StringTable.GetCachedString1889(), StringTable.GetCachedString1898(), 0, 1, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString992(), StringTable.GetCachedString1326(), StringTable.GetCachedString1899(), StringTable.GetCachedString1900(), StringTable.GetCachedString1901(), StringTable.GetCachedString1621(), StringTable.GetCachedString1902(), 0, 1, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString994(), StringTable.GetCachedString1326(), StringTable.GetCachedString1903(), StringTable.GetCachedString1904(), StringTable.GetCachedString1905(), StringTable.GetCachedString1906(), StringTable.GetCachedString1907(), StringTable.GetCachedString1908(), StringTable.GetCachedString1909(), false, false, true, StringTable.LoadText576(), RegistryValueKind.String));
            definitions.Add(Tweak(StringTable.GetCachedString996(), StringTable.GetCachedString1326(), StringTable.GetCachedString1910(), StringTable.GetCachedString1911(), StringTable.GetCachedString1912(), StringTable.GetCachedString1588(), StringTable.GetCachedString1913(), 1, 0, true, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString998(), StringTable.GetCachedString1326(), StringTable.GetCachedString1914(), StringTable.GetCachedString1915(), StringTable.GetCachedString1916(), StringTable.GetCachedString1917(), StringTable.GetCachedString1918(), 0, 1, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString1000(), StringTable.GetCachedString1326(), StringTable.GetCachedString1919(), StringTable.GetCachedString1920(), StringTable.GetCachedString1921(), StringTable.GetCachedString1621(), StringTable.GetCachedString1922(), 1, 0, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString1002(), StringTable.GetCachedString1326(), StringTable.GetCachedString1923(), StringTable.GetCachedString1924(), StringTable.GetCachedString1925(), StringTable.GetCachedString1621(), StringTable.GetCachedString1926(), 3, 0, false, true, false, StringTable.LoadText576()));
            definitions.Add(Tweak(StringTable.GetCachedString1004(), StringTable.GetCachedString1326(), StringTable.GetCachedString1927(), StringTable.GetCachedString1928(), StringTable.GetCachedString1929(), StringTable.GetCachedString1930(), StringTable.GetCachedString1931(), StringTable.GetCachedString1932(), StringTable.GetCachedString1933(), false, false, true, StringTable.LoadText577(), RegistryValueKind.String));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString366(), StringTable.GetCachedString1326(), StringTable.GetCachedString1934(), StringTable.GetCachedString1935(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString1319(), StringTable.GetCachedString1326(), StringTable.GetCachedString1936(), StringTable.GetCachedString1937(), StringTable.LoadText578()));
            definitions.Add(UnavailableTweak(StringTable.GetCachedString365(), StringTable.GetCachedString1326(), StringTable.GetCachedString1938(), StringTable.GetCachedString1939(), StringTable.LoadText577()));
            definitions.Add(UnavailableTweak(StringTable.LoadText377(), StringTable.GetCachedString1326(), StringTable.GetCachedString1940(), StringTable.GetCachedString1941(), StringTable.LoadText577()));
            // Normalize runs on the definitions from TweakCatalog and PowerSettings as well as on
            // the local ones. Its id checks can also rewrite or replace any of those that share an
            // id.
            return definitions.Concat(TweakCatalog.GetTweaks()).Concat(PowerSettings.GetTweaks()).Select(Normalize).ToList();
        }

        /// <summary>
        /// Adjusts a few definitions by id. For one id it changes the object in place and returns
        /// it; for two others it may return a new unavailable entry instead. Every other definition
        /// is returned unchanged.
        /// </summary>
        private static SettingDefinition Normalize(SettingDefinition definition)
        {
            if (definition.Id == StringTable.GetCachedString363())
            {
                // Registry.GetValue returns null when the key does not exist, and Convert.ToString
                // turns that into an empty string. The StartsWith tests below are then false, so
                // no crash results.
                string edition = Convert.ToString(Registry.GetValue(StringTable.GetCachedString1942(), StringTable.GetCachedString1943(), StringTable.GetCachedString38()));
                if (edition.StartsWith(StringTable.GetCachedString1944(), StringComparison.OrdinalIgnoreCase) && PowerPlanNative.WindowsBuild >= 10240)
                {
                    // With a matching edition prefix and build 10240 or later, this tweak is
                    // redefined in place with new texts and values.
                    definition.Name = StringTable.GetCachedString1945();
                    definition.Description = StringTable.GetCachedString1946();
                    definition.Effect = StringTable.GetCachedString1947();
                    // The boxed int 1 also acts as a flag: GetStatusReason runs its edition check
                    // for this id only when EnabledValue is not 1, so a rewritten entry skips that
                    // check.
                    definition.EnabledValue = 1;
                    // The marker string makes the disabled action delete the value, as
                    // GetDisabledRegistryValue maps it to a non-existent state.
                    definition.DisabledValue = StringTable.GetCachedString1813();
                }
            }

            if (definition.Id == StringTable.GetCachedString364())
            {
                // Setting RequiresAdmin moves both the value and its snapshot key from CurrentUser
                // to LocalMachine, because HiveFor picks the hive from this flag.
                definition.RequiresAdmin = true;
            }

            if (definition.Id == StringTable.GetCachedString917())
            {
                // The key is read from LocalMachine directly. The tweak stays available only if
                // the key exists and the named value holds DWord data (boxed as int).
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(definition.RegistryPath))
                {
                    if (key == null || !(key.GetValue(StringTable.GetCachedString1472()) is int))
                    {
                        // The replacement keeps id, category, name and risk, but it has no
                        // registry path and carries its own reason text.
                        return UnavailableTweak(definition.Id, definition.Category, definition.Name, StringTable.GetCachedString1948(), definition.Risk);
                    }
                }
            }

            if (definition.Id == StringTable.GetCachedString894())
            {
                string edition = Convert.ToString(Registry.GetValue(StringTable.GetCachedString1942(), StringTable.GetCachedString1943(), StringTable.GetCachedString38()));
                string[] editions = { StringTable.GetCachedString1944(), StringTable.GetCachedString1949(), StringTable.GetCachedString1950(), StringTable.GetCachedString1951() };
                // Needs build 16299 or later and an edition starting with one of the four
                // prefixes. For example, a matching edition on build 15063 yields the unavailable
                // entry.
                if (!(PowerPlanNative.WindowsBuild >= 16299 && editions.Any(prefix => edition.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
                {
                    return UnavailableTweak(definition.Id, definition.Category, definition.Name, StringTable.GetCachedString1952(), definition.Risk);
                }
            }
            return definition;
        }

        /// <summary>
        /// Unlike Normalize, this reads the build number as text from a registry value instead of
        /// from PowerPlanNative.WindowsBuild. If that text is missing or not a number, TryParse
        /// fails and the entry is unavailable.
        /// </summary>
        private static SettingDefinition EditionTweak(string id, string name, string valueName, int enabledValue)
        {
            int build;
            string edition = Convert.ToString(Registry.GetValue(StringTable.GetCachedString1942(), StringTable.GetCachedString1943(), StringTable.GetCachedString38()));
            string[] editions = { StringTable.GetCachedString1944(), StringTable.GetCachedString1949(), StringTable.GetCachedString1950(), StringTable.GetCachedString1951() };
            // For example, build text "19045" and an edition matching one prefix pass; build text
            // "18363" fails at the 19041 check.
            if (int.TryParse(Convert.ToString(Registry.GetValue(StringTable.GetCachedString1942(), StringTable.GetCachedString1953(), StringTable.GetCachedString38())), out build) && build >= 19041 && editions.Any(prefix => edition.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                // Available edition tweaks write enabledValue, or 0 when disabled, as an admin
                // DWord at a fixed path in the 1324 category. They need no restart and are not in
                // the gaming profile.
                return Tweak(id, StringTable.GetCachedString1324(), name, StringTable.GetCachedString1955(), StringTable.GetCachedString1956(), StringTable.GetCachedString1764(), valueName, enabledValue, 0, true, false, false, StringTable.LoadText577());
            }
            return UnavailableTweak(id, StringTable.GetCachedString1324(), name, StringTable.GetCachedString1954(), StringTable.LoadText577());
        }

        /// <summary>
        /// Shortcut used by most catalogue entries so they default to DWord values.
        /// </summary>
        private static SettingDefinition Tweak(string id, string category, string name, string description, string effect, string registryPath, string valueName, object enabledValue, object disabledValue, bool requiresAdmin, bool requiresRestart, bool gamingProfile, string risk)
        {
            return Tweak(id, category, name, description, effect, registryPath, valueName, enabledValue, disabledValue, requiresAdmin, requiresRestart, gamingProfile, risk, RegistryValueKind.DWord);
        }

        private static SettingDefinition Tweak(string id, string category, string name, string description, string effect, string registryPath, string valueName, object enabledValue, object disabledValue, bool requiresAdmin, bool requiresRestart, bool gamingProfile, string risk, RegistryValueKind kind)
        {
            return new SettingDefinition { Id = id, Category = category, Name = name, Description = description, Effect = effect, RegistryPath = registryPath, ValueName = valueName, EnabledValue = enabledValue, DisabledValue = disabledValue, RequiresAdmin = requiresAdmin, RequiresRestart = requiresRestart, Game = gamingProfile, Kind = kind, Risk = risk };
        }

        /// <summary>
        /// The reason fills Description, Effect and UnavailableReason, so every screen that shows
        /// any of these shows why the tweak cannot be used.
        /// </summary>
        private static SettingDefinition UnavailableTweak(string id, string category, string name, string reason, string risk)
        {
            return new SettingDefinition { Id = id, Category = category, Name = name, Description = reason, Effect = reason, Risk = risk, Available = false, UnavailableReason = reason };
        }

        /// <summary>
        /// This one decision places both the tweak's value and its snapshot key
        /// (GetCachedString1984 plus the id), so both always live in the same hive.
        /// </summary>
        private static RegistryKey HiveFor(SettingDefinition tweak)
        {
            return tweak.RequiresAdmin ? Registry.LocalMachine : Registry.CurrentUser;
        }

        /// <summary>
        /// Reads the live value, which may be reported as non-existent if the key or value is
        /// missing.
        /// </summary>
        private static RegistryState CurrentValue(SettingDefinition tweak)
        {
            return RegistryState.Read(HiveFor(tweak), tweak.RegistryPath, tweak.ValueName);
        }

        private static RegistryState EnabledValue(SettingDefinition tweak)
        {
            return new RegistryState(tweak.EnabledValue, tweak.Kind);
        }

        /// <summary>
        /// Returns null when there is no distinct disabled value. For example, enabled 0 with
        /// disabled 1 gives DWord 1, while disabled equal to enabled gives null, which makes
        /// ApplyOptimizationRecord reject a disable-scope record.
        /// </summary>
        internal static RegistryState GetDisabledRegistryValue(SettingDefinition tweak)
        {
            if (tweak.DisabledValue == null || object.Equals(tweak.DisabledValue, tweak.EnabledValue)) return null;
            if (!object.Equals(tweak.DisabledValue, StringTable.GetCachedString1813())) return new RegistryState(tweak.DisabledValue, tweak.Kind);
            // The marker string maps to a state with no value and kind None, so writing it removes
            // the value.
            return new RegistryState(null, RegistryValueKind.None);
        }

        /// <summary>
        /// Finds the tweak's value from before it was enabled. It takes the stored snapshot, and
        /// also the earliest journal entry of kind 1432 for this id that moved the value to the
        /// enabled text. SelectRegistryValue then chooses between the two.
        /// </summary>
        internal static RegistryState ResolveRegistryValue(SettingDefinition tweak, RecordJournal log)
        {
            var snapshot = DirectSnapshotState(tweak);
            // Entries whose before equals after are skipped because they changed nothing and carry
            // no original value.
            var action = log == null ? null : log.Entries.FirstOrDefault(item => item.Kind == StringTable.GetCachedString1432() && item.Target == tweak.Id && item.After == GpuEntry.Describe(EnabledValue(tweak)) && item.Before != item.After);
            var recorded = action == null ? null : GpuEntry.ParseState(action.Before);
            return SelectRegistryValue(snapshot, recorded, EnabledValue(tweak));
        }

        /// <summary>
        /// Prefers the snapshot unless it is missing or equals the enabled value, since restoring
        /// that would change nothing. Example: snapshot DWord 1, enabled DWord 1 and journal before
        /// 0 returns 0. With no journal entry, the snapshot (possibly null) is returned.
        /// </summary>
        internal static RegistryState SelectRegistryValue(RegistryState snapshot, RegistryState actionBefore, RegistryState enabled)
        {
            if (actionBefore == null || (snapshot != null && !snapshot.SameAs(enabled))) return snapshot;
            return actionBefore;
        }

        internal static string ReadRegistryString(SettingDefinition tweak)
        {
            return GpuEntry.Describe(CurrentValue(tweak));
        }

        /// <summary>
        /// The kind check comes first, so the int casts below only run when the live kind matches
        /// the definition's DWord kind.
        /// </summary>
        internal static string GetConflictReason(SettingDefinition tweak, RegistryState state)
        {
            if (state.Exists && state.Kind != tweak.Kind) return StringTable.GetCachedString1957();
            // Only 0 and 32, the disabled and enabled values from the catalogue entry, count as
            // expected here. An existing DWord 16, for example, is reported as a conflict.
            if (tweak.Id == StringTable.GetCachedString921() && state.Exists && (int)state.Value != 0 && (int)state.Value != 32) return StringTable.GetCachedString1958();
            return null;
        }

        internal static string GetBlockReason(SettingDefinition tweak)
        {
            if (tweak.Id == StringTable.GetCachedString363())
            {
                // Either value being present at the first path, or the second value being DWord 1,
                // blocks this tweak. Registry.GetValue returns the given null default when a value
                // is missing.
                if (Registry.GetValue(StringTable.GetCachedString1959(), StringTable.GetCachedString1960(), null) != null || object.Equals(Registry.GetValue(StringTable.GetCachedString1959(), StringTable.GetCachedString1961(), null), 1))
                    return StringTable.GetCachedString1962();
            }
            // Every tweak, including this id when neither value blocks it, is then checked by
            // PolicyFile.GetPolicyConflict.
            return PolicyFile.GetPolicyConflict(tweak);
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns the first reason found, or null when the
        /// tweak may be applied: availability, value conflict, blocking, minimum build, per-build
        /// exclusions, edition, GPU support, key presence.
        /// </summary>
        internal static string GetStatusReason(SettingDefinition tweak)
        {
            if (!tweak.Available) return tweak.UnavailableReason;
            // The kind and value conflict check applies only to plain registry tweaks. Config-file
            // and power-setting definitions have no direct registry value to compare.
            if (tweak.RegistryPath != null && tweak.ConfigKey == null && !tweak.PowerSetting)
            {
                string conflict = GetConflictReason(tweak, CurrentValue(tweak));
                if (conflict != null) return conflict;
            }
            string blocked = GetBlockReason(tweak);
            if (blocked != null) return blocked;

            // Minimum builds by id. Ids not listed keep 0, which the check below can never fail.
            int minimumBuild = 0;
            if (tweak.Id == StringTable.GetCachedString929()) minimumBuild = 22631;
            else if (tweak.Id == StringTable.GetCachedString906() || tweak.Id == StringTable.GetCachedString982()) minimumBuild = 22621;
            else if (tweak.Id == StringTable.GetCachedString927() || tweak.Id == StringTable.GetCachedString898() || tweak.Id == StringTable.GetCachedString960()) minimumBuild = 22000;
            else if (tweak.Id == StringTable.LoadText726()) minimumBuild = 19041;

            // The Windows build is read only when some build rule applies; otherwise build stays 0
            // and the later comparisons are false. Example: id 929 on build 22621 fails 22621 <
            // 22631 and returns the message ending with 22631.
            int build = minimumBuild > 0 || tweak.Id == StringTable.GetCachedString361() || tweak.Id == StringTable.GetCachedString362() ? PowerPlanNative.WindowsBuild : 0;
            if (build < minimumBuild) return StringTable.GetCachedString1963() + minimumBuild + StringTable.LoadText569();
            // Id 362 is refused from build 22631 on. Id 361 is allowed only from build 22621 up to
            // 26099.
            if (tweak.Id == StringTable.GetCachedString362() && build >= 22631) return StringTable.GetCachedString1964();
            if (tweak.Id == StringTable.GetCachedString361() && (build >= 26100 || build < 22621)) return StringTable.GetCachedString1965();

            // && binds tighter than ||, so the edition test covers id 363 only when Normalize has
            // not set EnabledValue to 1, and covers id 877 always.
            if (tweak.Id == StringTable.GetCachedString363() && !object.Equals(tweak.EnabledValue, 1) || tweak.Id == StringTable.GetCachedString877())
            {
                string edition = Convert.ToString(Registry.GetValue(StringTable.GetCachedString1942(), StringTable.GetCachedString1943(), StringTable.GetCachedString38()));
                // This prefix list differs from the one in Normalize and EditionTweak: it omits
                // GetCachedString1944 and adds GetCachedString1966.
                string[] editions = { StringTable.GetCachedString1949(), StringTable.GetCachedString1950(), StringTable.GetCachedString1951(), StringTable.GetCachedString1966() };
                if (!editions.Any(prefix => edition.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    return tweak.Id == StringTable.GetCachedString363() ? StringTable.GetCachedString1968() : StringTable.GetCachedString1967();
            }

            if (tweak.Id == StringTable.GetCachedString902() && !GpuEntry.IsSupported())
            {
                // The message depends on whether the reported GPU vendor name matches
                // GetCachedString1969, compared without regard to case.
                return string.Equals(GpuEntry.GetVendorName(), StringTable.GetCachedString1969(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetCachedString1971() : StringTable.GetCachedString1970();
            }

            // For paths starting with this prefix, the key must already exist. It is only opened
            // here, and a missing key makes the tweak unusable.
            if (tweak.RegistryPath != null && tweak.RegistryPath.StartsWith(StringTable.GetCachedString1972(), StringComparison.OrdinalIgnoreCase))
            {
                using (RegistryKey key = HiveFor(tweak).OpenSubKey(tweak.RegistryPath))
                {
                    if (key == null) return StringTable.GetCachedString1973();
                }
            }
            return null;
        }

        /// <summary>
        /// Moves a tweak's value between the two states of a record. The record must match the
        /// tweak's current enabled text, and expectedAfter must be the record's Before or After. A
        /// null expectedAfter only reads the value and returns it.
        /// </summary>
        internal static string ApplyRecordedValue(SettingDefinition tweak, OptimizationRecord record, string expectedBefore, string expectedAfter)
        {
            RegistryState before = CurrentValue(tweak);
            string direct = GpuEntry.Describe(before);
            RegistryState enabled = EnabledValue(tweak);
            if (GpuEntry.Describe(enabled) != record.After) throw new InvalidDataException(StringTable.GetCachedString1974());
            if (expectedAfter == null) return direct;
            if (expectedAfter != record.Before && expectedAfter != record.After) throw new InvalidDataException(StringTable.GetCachedString1975());
            string blocked = GetBlockReason(tweak);
            if (blocked != null) throw new InvalidOperationException(blocked);
            // Only moving to the enabled value needs the full status check. Going back to Before
            // needs just the block check above.
            if (expectedAfter == record.After)
            {
                string reason = GetStatusReason(tweak) ?? GetConflictReason(tweak, before);
                if (reason != null) throw new InvalidOperationException(reason);
            }
            // Passes no commit value and an empty callback, so this path saves no snapshot.
            // ApplyRegistryState still requires the live value to match both before and
            // expectedBefore.
            ApplyRegistryState(HiveFor(tweak), tweak.RegistryPath, tweak.ValueName, before, expectedBefore, GpuEntry.ParseState(expectedAfter), null, value => { });
            return GpuEntry.Describe(CurrentValue(tweak));
        }

        /// <summary>
        /// Applies one journal record by its scope. Scope 1424 writes the enabled value, 1309 the
        /// disabled value, and 1081 the resolved original value. Any other scope, or a target whose
        /// text differs from expectedAfter, throws before the registry is touched.
        /// </summary>
        internal static string ApplyOptimizationRecord(OptimizationRecord logRecord, string expectedBefore, string expectedAfter)
        {
            SettingDefinition tweak = FindTweakById(logRecord.Target);
            if (tweak == null) throw new InvalidOperationException(StringTable.GetCachedString1976());
            RegistryState before = CurrentValue(tweak);
            string direct = GpuEntry.Describe(before);
            if (expectedAfter == null) return direct;
            // When ElevatedChannel.OtherAccount is set, this account's journal is not consulted,
            // and the original value comes from the snapshot alone.
            RecordJournal log = ElevatedChannel.OtherAccount ? null : RecordJournal.OpenDefault();
            RegistryState effectiveBefore = ResolveRegistryValue(tweak, log);
            RegistryState expectedState = logRecord.Scope == StringTable.GetCachedString1424() ? EnabledValue(tweak) : logRecord.Scope == StringTable.GetCachedString1309() ? GetDisabledRegistryValue(tweak) : logRecord.Scope == StringTable.GetCachedString1081() ? effectiveBefore : null;
            if (expectedState == null || GpuEntry.Describe(expectedState) != expectedAfter)
                throw new InvalidOperationException(StringTable.GetCachedString1977());
            // The restore scope checks only blocking reasons, so an original value can be put back
            // even when the tweak would fail its build or edition checks.
            string blocked = logRecord.Scope != StringTable.GetCachedString1081() ? GetStatusReason(tweak) ?? GetConflictReason(tweak, before) : GetBlockReason(tweak);
            if (blocked != null) throw new InvalidOperationException(blocked);
            // The stored snapshot is read before writing. The callback then saves the pre-write
            // state only when it differs, so an earlier original is not overwritten by the same
            // value.
            RegistryState snapshot = DirectSnapshotState(tweak);
            // The callback receives effectiveBefore when known, otherwise the live value, so the
            // snapshot records the true original instead of an intermediate state.
            ApplyRegistryState(HiveFor(tweak), tweak.RegistryPath, tweak.ValueName, before, expectedBefore, expectedState, effectiveBefore, value =>
            {
                if (snapshot == null || !value.SameAs(snapshot)) SaveSnapshot(tweak, value);
            });
            try
            {
                // Records the target text under the snapshot key, where GetSnapshotRecord reads it
                // to build a restore record.
                RecordSnapshot(tweak, expectedState);
            }
            catch
            {
                // If the live value no longer equals the target, the write is not undone here; the
                // failure is passed on as it is.
                if (!CurrentValue(tweak).SameAs(expectedState)) throw;
                // Otherwise the value written above is put back to the pre-write state, so the
                // registry does not keep a change whose record could not be saved. The original
                // exception is then rethrown.
                SetRegistryValueSafely(HiveFor(tweak), tweak.RegistryPath, tweak.ValueName, expectedState, before);
                throw;
            }
            // Scope 1424 is logged with label 1980, the only label LoadTweakGuardData picks up
            // again.
            string label = logRecord.Scope == StringTable.GetCachedString1424() ? StringTable.GetCachedString1980() : logRecord.Scope == StringTable.GetCachedString1309() ? StringTable.GetCachedString1979() : StringTable.GetCachedString1978();
            AppendLog(label, tweak, before.AsText(), expectedState.AsText());
            return GpuEntry.Describe(CurrentValue(tweak));
        }

        /// <summary>
        /// Writes only if the live value equals expectedBefore both as a state and as text, so a
        /// value changed since the caller looked is never overwritten. The callback runs before the
        /// write, so the snapshot is saved even if the write then fails.
        /// </summary>
        internal static void ApplyRegistryState(RegistryKey root, string path, string valueName, RegistryState expectedBefore, string expectedText, RegistryState after, RegistryState commitBefore, Action<RegistryState> snapshot)
        {
            var current = RegistryState.Read(root, path, valueName);
            if (!current.SameAs(expectedBefore) || GpuEntry.Describe(current) != expectedText) throw new InvalidOperationException(StringTable.GetCachedString1981());
            snapshot(commitBefore ?? current);
            SetRegistryValueSafely(root, path, valueName, current, after);
        }

        /// <summary>
        /// On Disable, a stored snapshot takes priority over the caller's before text so the record
        /// keeps the true original. Otherwise the record runs from the current value back to
        /// enabled and is passed with the true flag.
        /// </summary>
        internal static void ApplyTweakAction(SettingDefinition tweak, string before, string after, TweakAction action)
        {
            // Read on both paths, so a corrupt snapshot entry throws InvalidDataException before
            // any record is passed to TweakStore.
            RegistryState snapshot = DirectSnapshotState(tweak);
            if (action == TweakAction.Disable)
            {
                TweakStore.ApplyRecord(RegistryActionRecord(tweak, snapshot ?? GpuEntry.ParseState(before), GpuEntry.ParseState(after)), false);
                return;
            }
            TweakStore.ApplyRecord(RegistryActionRecord(tweak, GpuEntry.ParseState(before), EnabledValue(tweak)), true);
        }

        /// <summary>
        /// Unavailable tweaks always report false. Config and power tweaks compare their state text
        /// with the enabled value formatted with the invariant culture, so 1 matches "1" under any
        /// locale.
        /// </summary>
        public static bool IsEnabled(SettingDefinition tweak)
        {
            if (!tweak.Available) return false;
            if (tweak.ConfigKey != null || tweak.PowerSetting)
                return GetCurrentState(tweak) == Convert.ToString(tweak.EnabledValue, CultureInfo.InvariantCulture);
            return MatchesEnabledValue(tweak, CurrentValue(tweak));
        }

        /// <summary>
        /// Example for id 925: enabled is DWord 1, and a live DWord 3 also returns true. A string
        /// "3" does not, because the kind must be DWord.
        /// </summary>
        internal static bool MatchesEnabledValue(SettingDefinition tweak, RegistryState state)
        {
            return state.SameAs(EnabledValue(tweak)) || tweak.Id == StringTable.GetCachedString925() && state.Kind == RegistryValueKind.DWord && object.Equals(state.Value, 3);
        }

        /// <summary>
        /// Returns the live state as text. Power settings are checked before config keys.
        /// </summary>
        public static string GetCurrentState(SettingDefinition tweak)
        {
            if (!tweak.Available) return StringTable.GetCachedString1982();
            if (tweak.PowerSetting) return PowerSettings.DescribeCurrentValue(tweak);
            if (tweak.ConfigKey != null) return TweakCatalog.GetCurrentValue(tweak);
            return CurrentValue(tweak).AsText();
        }

        /// <summary>
        /// Returns the value from before the tweak was applied, not the live one, or the
        /// GetCachedString1983 text when none is known. Unlike ApplyOptimizationRecord, this always
        /// opens the default journal.
        /// </summary>
        public static string GetCurrentValue(SettingDefinition tweak)
        {
            if (tweak.ConfigKey != null) return TweakCatalog.GetBeforeValue(tweak) ?? StringTable.GetCachedString1983();
            if (tweak.PowerSetting) return PowerSettings.GetRecordedBefore(tweak) ?? StringTable.GetCachedString1983();
            RegistryState resolved = ResolveRegistryValue(tweak, RecordJournal.OpenDefault());
            return resolved != null ? resolved.AsText() : StringTable.GetCachedString1983();
        }

        public static string GetApplyReport(SettingDefinition tweak)
        {
            return BuildReport(tweak, false);
        }

        public static string GetRevertReport(SettingDefinition tweak)
        {
            return BuildReport(tweak, true);
        }

        /// <summary>
        /// Each single report opens and disposes its own ElevatedChannel. ApplyTweaksStream shares
        /// one channel across many tweaks instead.
        /// </summary>
        private static string BuildReport(SettingDefinition tweak, bool restore)
        {
            using (ElevatedChannel session = new ElevatedChannel())
            {
                return BuildReport(tweak, restore, session);
            }
        }

        /// <summary>
        /// The restore flag selects TweakAction.Restore; otherwise the action is Disable. With no
        /// record, the applier's reason text is the whole report.
        /// </summary>
        private static string BuildReport(SettingDefinition tweak, bool restore, ElevatedChannel session)
        {
            TweakOutcome outcome = TweakApplier.ApplyTweak(tweak, RecordJournal.OpenDefault(), restore ? TweakAction.Restore : TweakAction.Disable);
            if (outcome.Record != null) return TweakOperations.ExecuteRequest(outcome, session);
            return outcome.Reason;
        }

        /// <summary>
        /// Keeps tweaks that have something to go back to: a snapshot for plain registry tweaks, or
        /// a recorded before value for config and power tweaks.
        /// </summary>
        public static List<SettingDefinition> GetAvailableTweaks()
        {
            return GetAllTweaks().Where(tweak => tweak.Available && (tweak.ConfigKey == null && !tweak.PowerSetting ? DirectSnapshotState(tweak) != null : GetCurrentValue(tweak) != StringTable.GetCachedString1983())).ToList();
        }

        /// <summary>
        /// Builds the record for undoing a tweak. It is null without a snapshot. With a recorded
        /// target (written by RecordSnapshot) it is a restore-scope record from that target back to
        /// the snapshot. Otherwise it runs from the snapshot to the enabled value.
        /// </summary>
        internal static OptimizationRecord GetSnapshotRecord(SettingDefinition tweak)
        {
            RegistryState before = DirectSnapshotState(tweak);
            if (before == null) return null;
            using (RegistryKey key = HiveFor(tweak).OpenSubKey(StringTable.GetCachedString1984() + tweak.Id))
            {
                string value = key == null ? null : key.GetValue(StringTable.GetCachedString1985()) as string;
                if (value == null) return RegistryActionRecord(tweak, before, EnabledValue(tweak));
                return new OptimizationRecord { Kind = StringTable.GetCachedString1986(), Target = tweak.Id, Name = tweak.Name, Scope = StringTable.GetCachedString1081(), Before = value, After = GpuEntry.Describe(before) };
            }
        }

        /// <summary>
        /// This is an iterator, so no work happens until enumeration starts. The shared channel is
        /// disposed when enumeration ends or the enumerator is disposed, and tweaks are processed
        /// one by one as results are read.
        /// </summary>
        public static IEnumerable<string> ApplyTweaksStream(IEnumerable<SettingDefinition> tweaks, bool restore, Action<SettingDefinition> verified = null)
        {
            using (ElevatedChannel session = new ElevatedChannel())
            {
                foreach (SettingDefinition tweak in tweaks)
                {
                    string suffix;
                    try
                    {
                        // A report ending with the GetCachedString3700 text counts as verified and
                        // triggers the callback. An exception turns into that tweak's line, and
                        // the loop moves on to the next tweak.
                        suffix = BuildReport(tweak, restore, session);
                        if (verified != null && suffix != null && suffix.EndsWith(StringTable.GetCachedString3700(), StringComparison.Ordinal)) verified(tweak);
                    }
                    catch (Exception ex)
                    {
                        suffix = ex.GetBaseException().Message;
                    }
                    yield return tweak.Name + StringTable.GetCachedString856() + suffix;
                }
            }
        }

        /// <summary>
        /// Returns -1 when the caller is not elevated, the operation is neither 1080 nor 1081,
        /// there are more than 24 ids, an id repeats, or an id is not an available admin tweak.
        /// tweakIds must not be null. Ids are split on commas and not trimmed.
        /// </summary>
        public static int ApplyTweakSelection(string operation, string tweakIds)
        {
            if (!ElevationHelper.IsElevated || operation != StringTable.GetCachedString1080() && operation != StringTable.GetCachedString1081()) return -1;
            string[] ids = tweakIds.Split(new[] { ',' });
            if (ids.Length > 24 || ids.Distinct().Count() != ids.Length) return -1;
            // Admin tweaks are required because ApplyTweakById accepts only those, and their
            // values live under LocalMachine.
            Dictionary<string, SettingDefinition> catalog = GetAllTweaks().Where(tweak => tweak.Available && tweak.RequiresAdmin).ToDictionary(tweak => tweak.Id, StringComparer.Ordinal);
            if (ids.Any(id => !catalog.ContainsKey(id))) return -1;
            int applied = 0;
            // Bit i is set when id i returned a non-zero code. For example, "a,b,c" with only b
            // failing returns 2, and 0 means every id succeeded. The 24-id limit keeps every bit
            // inside a positive int.
            for (int index = 0; index < ids.Length; index++) if (ApplyTweakById(ids[index], operation == StringTable.GetCachedString1081()) != 0) applied |= 1 << index;
            return applied;
        }

        /// <summary>
        /// Result codes: 0 success, 2 not elevated or no available admin non-power tweak with this
        /// id, 5 restore requested with no snapshot, 4 any exception, including a corrupt snapshot.
        /// </summary>
        public static int ApplyTweakById(string id, bool restore)
        {
            if (!ElevationHelper.IsElevated) return 2;
            SettingDefinition tweak = GetAllTweaks().FirstOrDefault(item => item.Id == id && item.Available && item.RequiresAdmin && !item.PowerSetting);
            if (tweak == null) return 2;
            try
            {
                if (restore && DirectSnapshotState(tweak) == null) return 5;
                ApplyUnattendedProfileTweak(tweak, restore);
                return 0;
            }
            catch { return 4; }
        }

        /// <summary>
        /// An outcome without a record whose reason is the LoadText714 text counts as nothing to
        /// do; any other reason is thrown. The registry write runs before ApplyTweakAction stores
        /// the record, so a failed write leaves the store unchanged.
        /// </summary>
        private static void ApplyUnattendedProfileTweak(SettingDefinition tweak, bool restore)
        {
            TweakOutcome outcome = TweakApplier.ApplyTweak(tweak, RecordJournal.OpenDefault(), restore ? TweakAction.Restore : TweakAction.Disable);
            if (outcome.Record == null) { if (outcome.Reason == StringTable.LoadText714()) return; throw new InvalidOperationException(outcome.Reason); }
            ApplyOptimizationRecord(outcome.Record, outcome.Record.Before, outcome.Record.After);
            ApplyTweakAction(tweak, outcome.Record.Before, outcome.Record.After, outcome.Action);
        }

        /// <summary>
        /// Only plain registry tweaks that are available and not at the LoadText578 risk level can
        /// be resolved. Config, power and unavailable definitions return null.
        /// </summary>
        internal static SettingDefinition FindTweakById(string id)
        {
            return GetAllTweaks().FirstOrDefault(tweak => tweak.Id == id && tweak.Available && tweak.ConfigKey == null && !tweak.PowerSetting && tweak.Risk != StringTable.LoadText578());
        }

        /// <summary>
        /// Builds a record of kind 1444 with no scope set. Before and After are the described
        /// states.
        /// </summary>
        static OptimizationRecord RegistryActionRecord(SettingDefinition tweak, RegistryState before, RegistryState enabled)
        {
            return new OptimizationRecord { Kind = StringTable.GetCachedString1444(), Target = tweak.Id, Name = tweak.Name, Before = GpuEntry.Describe(before), After = GpuEntry.Describe(enabled) };
        }

        /// <summary>
        /// A missing log returns an empty result. Later lines for the same id overwrite earlier
        /// ones, so only each tweak's last logged action counts.
        /// </summary>
        internal static TweakGuardData LoadTweakGuardData()
        {
            TweakGuardData value = new TweakGuardData();
            if (!File.Exists(LogFile)) return value;
            Dictionary<string, string[]> pending = new Dictionary<string, string[]>();
            foreach (string line in File.ReadLines(LogFile, Encoding.UTF8))
            {
                Match match = Regex.Match(line, StringTable.GetCachedString1987());
                // Regex groups are taken as 1 label, 2 id, 3 before text, 4 after text, matching
                // the fields AppendLog writes.
                if (match.Success) pending[match.Groups[2].Value] = new[] { match.Groups[1].Value, match.Groups[3].Value, match.Groups[4].Value };
            }
            // Keeps ids whose last action carries label 1980 and actually changed the value.
            foreach (var item in pending.Where(item => item.Value[0] == StringTable.GetCachedString1980() && item.Value[1] != item.Value[2]))
                try
                {
                    SettingDefinition tweak = FindTweakById(item.Key);
                    if (tweak == null) continue;
                    RegistryState direct = DirectSnapshotState(tweak), enabled = EnabledValue(tweak);
                    // Skips stale entries: the snapshot must still equal the logged before value
                    // and the enabled value must still equal the logged after value.
                    if (direct == null || direct.AsText() != item.Value[1] || enabled.AsText() != item.Value[2]) continue;
                    value.Entries.Add(new TweakGuardEntry { Record = RegistryActionRecord(tweak, direct, enabled), Revision = StringTable.GetCachedString1988() + tweak.Id, Matched = true });
                }
                catch (SystemException) { }
            return value;
        }

        /// <summary>
        /// Checks that the record still describes this tweak's enabled value and returns the live
        /// value text.
        /// </summary>
        internal static string ReadOptimizedValue(OptimizationRecord logRecord)
        {
            SettingDefinition tweak = FindTweakById(logRecord.Target);
            if (tweak == null || GpuEntry.Describe(EnabledValue(tweak)) != logRecord.After) throw new InvalidOperationException(StringTable.GetCachedString1989());
            return GpuEntry.Describe(CurrentValue(tweak));
        }

        /// <summary>
        /// expectedBefore must equal the live value. If expectedAfter is not the record's After,
        /// this is a rollback: the live value must be enabled and the snapshot must equal
        /// expectedAfter, and the snapshot is written back. Otherwise the enabled value is applied
        /// again after the status checks.
        /// </summary>
        internal static void RestoreOptimizedValue(OptimizationRecord logRecord, string expectedBefore, string expectedAfter)
        {
            if (ReadOptimizedValue(logRecord) != expectedBefore) throw new InvalidOperationException(StringTable.GetCachedString1990());
            SettingDefinition tweak = FindTweakById(logRecord.Target);
            string blocked = GetBlockReason(tweak);
            if (blocked != null) throw new InvalidOperationException(blocked);
            if (expectedAfter != logRecord.After)
            {
                RegistryState direct = DirectSnapshotState(tweak);
                if (expectedBefore != logRecord.After || direct == null || GpuEntry.Describe(direct) != expectedAfter) throw new InvalidOperationException(StringTable.GetCachedString1991());
                // The rollback skips the status checks, so a value can be returned to its original
                // even when the tweak is currently refused.
                SetRegistryValueSafely(HiveFor(tweak), tweak.RegistryPath, tweak.ValueName, EnabledValue(tweak), direct);
                return;
            }
            string reason = GetStatusReason(tweak);
            if (reason != null) throw new InvalidOperationException(reason);
            // For id 921, only a prior value equal to the GetCachedString38 text or described as
            // DWord 0 may be replaced by the enabled value.
            if (tweak.Id == StringTable.GetCachedString921() && expectedBefore != StringTable.GetCachedString38() && expectedBefore != GpuEntry.Describe(new RegistryState(0, RegistryValueKind.DWord)))
                throw new InvalidOperationException(StringTable.GetCachedString1958());
            SetRegistryValueSafely(HiveFor(tweak), tweak.RegistryPath, tweak.ValueName, GpuEntry.ParseState(expectedBefore), EnabledValue(tweak));
        }

        /// <summary>
        /// Writes only when the live value equals expected, then reads it back to confirm. On any
        /// failure the original exception is kept where the value was not changed or could be put
        /// back.
        /// </summary>
        internal static void SetRegistryValueSafely(RegistryKey root, string path, string valueName, RegistryState expected, RegistryState value)
        {
            if (!expected.SameAs(RegistryState.Read(root, path, valueName))) throw new InvalidOperationException(StringTable.GetCachedString1992());
            try
            {
                value.Write(root, path, valueName);
                if (!value.SameAs(RegistryState.Read(root, path, valueName))) throw new InvalidOperationException(StringTable.GetCachedString1993());
            }
            catch
            {
                // Three cases: still expected, so nothing changed and the error is rethrown;
                // neither expected nor target, so something else changed it and a new error is
                // thrown; target present, so expected is written back, checked, and the original
                // error rethrown.
                RegistryState current = RegistryState.Read(root, path, valueName);
                if (current.SameAs(expected)) throw;
                if (!current.SameAs(value)) throw new InvalidOperationException(StringTable.GetCachedString1994());
                expected.Write(root, path, valueName);
                if (!expected.SameAs(RegistryState.Read(root, path, valueName))) throw new InvalidOperationException(StringTable.GetCachedString1995());
                throw;
            }
        }

        /// <summary>
        /// Stores the state as value 1996 under the snapshot key, and DWord 1997 as 1 if the value
        /// existed, else 0. DirectSnapshotState only treats a snapshot as present once this flag is
        /// an int.
        /// </summary>
        static void SaveSnapshot(SettingDefinition tweak, RegistryState value)
        {
            string sourcePath = StringTable.GetCachedString1984() + tweak.Id;
            value.Write(HiveFor(tweak), sourcePath, StringTable.GetCachedString1996());
            using (RegistryKey key = HiveFor(tweak).CreateSubKey(sourcePath)) key.SetValue(StringTable.GetCachedString1997(), value.Exists ? 1 : 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Stores the described target state as string 1985, which GetSnapshotRecord reads to build
        /// the record for undoing this change.
        /// </summary>
        static void RecordSnapshot(SettingDefinition tweak, RegistryState value)
        {
            using (RegistryKey key = HiveFor(tweak).CreateSubKey(StringTable.GetCachedString1984() + tweak.Id)) key.SetValue(StringTable.GetCachedString1985(), GpuEntry.Describe(value), RegistryValueKind.String);
        }

        /// <summary>
        /// Reads the saved original. A registry snapshot wins: flag 0 means the value did not
        /// exist, and flag 1 with no saved value throws. Without one, the backup file is used, but
        /// never for another account.
        /// </summary>
        static RegistryState DirectSnapshotState(SettingDefinition tweak)
        {
            string sourcePath = StringTable.GetCachedString1984() + tweak.Id;
            using (RegistryKey backup = HiveFor(tweak).OpenSubKey(sourcePath))
                if (backup != null && backup.GetValue(StringTable.GetCachedString1997()) is int)
                {
                    if ((int)backup.GetValue(StringTable.GetCachedString1997()) == 0) return new RegistryState(null, RegistryValueKind.None);
                    RegistryState entry = RegistryState.Read(HiveFor(tweak), sourcePath, StringTable.GetCachedString1996());
                    if (entry.Exists) return entry;
                    throw new InvalidDataException(StringTable.GetCachedString1998() + tweak.Id);
                }
            if (ElevatedChannel.OtherAccount) return null;
            string saved = ReadBackupValue(tweak.Id);
            if (saved == null) return null;
            // Backup text equal to the marker means the value did not exist.
            if (saved == StringTable.GetCachedString1813()) return new RegistryState(null, RegistryValueKind.None);
            if (tweak.Kind == RegistryValueKind.String) return new RegistryState(saved, tweak.Kind);
            int number;
            // Example: DWord tweak with backup text "1" gives DWord 1. Text that is not a number,
            // or any kind other than String or DWord, throws InvalidDataException.
            if (tweak.Kind == RegistryValueKind.DWord && int.TryParse(saved, out number)) return new RegistryState(number, tweak.Kind);
            throw new InvalidDataException(StringTable.GetCachedString1999() + tweak.Id);
        }

        /// <summary>
        /// Reads the whole file on each call. The first line starting with the id and the
        /// GetCachedString2000 separator, compared without regard to case, supplies the text after
        /// the separator.
        /// </summary>
        private static string ReadBackupValue(string id)
        {
            if (!File.Exists(BackupFile)) return null;
            string prefix = id + StringTable.GetCachedString2000();
            string line = File.ReadAllLines(BackupFile, Encoding.UTF8).FirstOrDefault(item => item.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return line != null ? line.Substring(prefix.Length) : null;
        }

        /// <summary>
        /// Creates the data folder if needed, then appends one line with a local timestamp, the
        /// label, the id, and the before and after texts between their delimiters.
        /// LoadTweakGuardData's regex must match this layout.
        /// </summary>
        private static void AppendLog(string label, SettingDefinition tweak, string before, string after)
        {
            Directory.CreateDirectory(DataFolder);
            File.AppendAllLines(LogFile, new[] { DateTime.Now.ToString(StringTable.GetCachedString2001()) + StringTable.GetCachedString1519() + label + StringTable.GetCachedString1519() + tweak.Id + StringTable.GetCachedString2002() + before + StringTable.GetCachedString2003() + after + StringTable.GetCachedString2004() }, Encoding.UTF8);
        }
    }
}
