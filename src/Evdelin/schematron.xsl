<?xml version="1.0"?>
<!-- Schematron implementation: turns a schema in http://www.ascc.net/xml/schematron into a stylesheet
     that writes one line for each failed assert and each fired report, with its text. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:sch="http://www.ascc.net/xml/schematron" xmlns:axsl="urn:evdelin:xsl" exclude-result-prefixes="sch">
	<xsl:namespace-alias stylesheet-prefix="axsl" result-prefix="xsl"/>
	<xsl:template match="/sch:schema">
		<axsl:stylesheet version="1.0">
			<!-- binds each prefix that the rules' XPath uses -->
			<xsl:for-each select="sch:ns">
				<xsl:attribute name="{@prefix}:ns" namespace="{@uri}"/>
			</xsl:for-each>
			<axsl:output method="text"/>
			<axsl:template match="/">
				<xsl:for-each select="sch:pattern">
					<axsl:apply-templates select="/" mode="M{position()}"/>
				</xsl:for-each>
			</axsl:template>
			<xsl:for-each select="sch:pattern">
				<xsl:variable name="mode" select="concat('M', position())"/>
				<!-- in a pattern, a node is checked by the first rule whose context matches it -->
				<xsl:for-each select="sch:rule">
					<axsl:template match="{@context}" mode="{$mode}" priority="{last() - position() + 1}">
						<xsl:for-each select="sch:assert|sch:report">
							<axsl:if>
								<xsl:attribute name="test"><xsl:if test="self::sch:assert">not(</xsl:if><xsl:value-of select="@test"/><xsl:if test="self::sch:assert">)</xsl:if></xsl:attribute>
								<axsl:text><xsl:value-of select="normalize-space()"/><xsl:text>&#10;</xsl:text></axsl:text>
							</axsl:if>
						</xsl:for-each>
						<axsl:apply-templates select="@*|node()" mode="{$mode}"/>
					</axsl:template>
				</xsl:for-each>
				<axsl:template match="@*|node()" mode="{$mode}">
					<axsl:apply-templates select="@*|node()" mode="{$mode}"/>
				</axsl:template>
			</xsl:for-each>
		</axsl:stylesheet>
	</xsl:template>
</xsl:stylesheet>
