<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the mg:report document that XmlReporter writes into one HTML page. -->
<xsl:stylesheet version="1.0"
	xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
	xmlns:mg="http://www.ixmetia.com/2002/Merge/Reporting"
	exclude-result-prefixes="mg">

	<xsl:output method="html" encoding="utf-8"/>

	<xsl:variable name="meta" select="/mg:report/mg:metaData"/>
	<xsl:variable name="showCRLF" select="$meta/mg:options/mg:option[@name='clHideCRLF'] = '0'"/>
	<xsl:variable name="showNumbers" select="$meta/mg:options/mg:option[@name='clShowLineNums'] = '1'"/>
	<xsl:variable name="files" select="$meta/mg:fileDetails"/>

	<xsl:template match="/mg:report">
		<html>
			<head>
				<title><xsl:value-of select="$meta/mg:title"/></title>
				<style type="text/css">
					<xsl:text>table { border-collapse: collapse; } td { border: 1px solid #C0C0C0; padding: 0 4px; vertical-align: top; } td.ln { white-space: pre; }&#10;</xsl:text>
					<xsl:apply-templates select="$meta/mg:classes/mg:class"/>
				</style>
			</head>
			<body>
				<h1><xsl:value-of select="$meta/mg:title"/></h1>
				<p><xsl:value-of select="$meta/mg:date"/></p>
				<table>
					<xsl:for-each select="$files">
						<tr>
							<td>File <xsl:value-of select="@file"/></td>
							<td><xsl:value-of select="mg:name"/></td>
							<td><xsl:value-of select="mg:lastModified"/></td>
						</tr>
					</xsl:for-each>
				</table>
				<xsl:apply-templates select="$meta/mg:changeSummaries/mg:changeSummary"/>
				<table>
					<xsl:apply-templates select="mg:rowData/mg:rowGroup/*"/>
				</table>
			</body>
		</html>
	</xsl:template>

	<!-- One CSS rule per file and class, such as ".f1-C { color: #000000; ... }". -->
	<xsl:template match="mg:class">
		<xsl:value-of select="concat('.f', ../@file, '-', @name, ' {')"/>
		<xsl:for-each select="mg:cssAttribute">
			<xsl:value-of select="concat(' ', @name, ': ', ., ';')"/>
		</xsl:for-each>
		<xsl:text> }&#10;</xsl:text>
	</xsl:template>

	<xsl:template match="mg:changeSummary">
		<h2>Files <xsl:value-of select="@files"/></h2>
		<table>
			<tr><td>Type</td><td>Blocks</td><td>Lines</td></tr>
			<xsl:for-each select="mg:changeCount">
				<tr>
					<td><xsl:value-of select="@type"/></td>
					<xsl:choose>
						<xsl:when test="@count">
							<td colspan="2"><xsl:value-of select="@count"/></td>
						</xsl:when>
						<xsl:otherwise>
							<td><xsl:value-of select="@blocks"/></td>
							<td><xsl:value-of select="@lines"/></td>
						</xsl:otherwise>
					</xsl:choose>
				</tr>
			</xsl:for-each>
		</table>
	</xsl:template>

	<!-- A cell per file; a file that has no line in the row gets an empty cell. -->
	<xsl:template match="mg:row">
		<xsl:variable name="row" select="."/>
		<tr>
			<xsl:for-each select="$files">
				<xsl:variable name="ln" select="$row/mg:ln[@file = current()/@file]"/>
				<td class="ln">
					<xsl:if test="$showNumbers and $ln">
						<xsl:value-of select="concat($ln/@number, ' ')"/>
					</xsl:if>
					<xsl:apply-templates select="$ln/mg:sg"/>
				</td>
			</xsl:for-each>
		</tr>
	</xsl:template>

	<xsl:template match="mg:omitted">
		<tr><td colspan="{count($files)}"><xsl:value-of select="@rows"/> unchanged lines omitted</td></tr>
	</xsl:template>

	<!-- A span is written only where it shows something, as an empty span would not be closed. -->
	<xsl:template match="mg:sg">
		<xsl:if test="text() or mg:s or mg:t or ($showCRLF and (mg:cr or mg:lf))">
			<span class="f{../@file}-{@class}"><xsl:apply-templates/></span>
		</xsl:if>
	</xsl:template>

	<xsl:template match="mg:s"><xsl:text> </xsl:text></xsl:template>
	<xsl:template match="mg:t"><xsl:text>&#9;</xsl:text></xsl:template>
	<xsl:template match="mg:cr"><xsl:if test="$showCRLF">&#x240D;</xsl:if></xsl:template>
	<xsl:template match="mg:lf"><xsl:if test="$showCRLF">&#x240A;</xsl:if></xsl:template>
</xsl:stylesheet>
