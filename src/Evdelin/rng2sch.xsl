<?xml version="1.0"?>
<!-- RELAX NG extraction: gathers the Schematron ns and rule elements embedded in a RELAX NG XML schema
     into one Schematron schema. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:sch="http://www.ascc.net/xml/schematron">
	<xsl:template match="/">
		<sch:schema>
			<xsl:copy-of select="//sch:ns"/>
			<sch:pattern name="rng">
				<xsl:copy-of select="//sch:rule"/>
			</sch:pattern>
		</sch:schema>
	</xsl:template>
</xsl:stylesheet>
