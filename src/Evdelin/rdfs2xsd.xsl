<?xml version="1.0"?>
<!-- RDFS to XSD: the vocabulary's namespace (its first term's address up to the last '#' or '/') as
     target namespace, each class and property it declares as a global element and each property as a
     global attribute. A term the vocabulary lacks is then not declared. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:xs="http://www.w3.org/2001/XMLSchema" xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#" xmlns:rdfs="http://www.w3.org/2000/01/rdf-schema#">
	<xsl:variable name="properties" select="//rdf:Property/@rdf:about | //rdf:Description[rdf:type/@rdf:resource='http://www.w3.org/1999/02/22-rdf-syntax-ns#Property']/@rdf:about"/>
	<xsl:variable name="terms" select="$properties | //rdfs:Class/@rdf:about | //rdf:Description[rdf:type/@rdf:resource='http://www.w3.org/2000/01/rdf-schema#Class']/@rdf:about"/>
	<xsl:template match="/">
		<xsl:variable name="local">
			<xsl:call-template name="local">
				<xsl:with-param name="uri" select="string($terms[1])"/>
			</xsl:call-template>
		</xsl:variable>
		<xsl:variable name="namespace" select="substring($terms[1], 1, string-length($terms[1]) - string-length($local))"/>
		<xsl:variable name="content">
			<xs:complexType mixed="true">
				<xs:choice minOccurs="0" maxOccurs="unbounded">
					<xs:any namespace="##targetNamespace"/>
					<xs:any namespace="##other" processContents="lax"/>
				</xs:choice>
				<xs:anyAttribute processContents="lax"/>
			</xs:complexType>
		</xsl:variable>
		<xs:schema targetNamespace="{$namespace}" elementFormDefault="qualified">
			<xsl:for-each select="$terms[starts-with(., $namespace)]">
				<xs:element name="{substring-after(., $namespace)}">
					<xsl:copy-of select="$content"/>
				</xs:element>
			</xsl:for-each>
			<xsl:for-each select="$properties[starts-with(., $namespace)]">
				<xs:attribute name="{substring-after(., $namespace)}"/>
			</xsl:for-each>
		</xs:schema>
	</xsl:template>
	<xsl:template name="local">
		<xsl:param name="uri"/>
		<xsl:choose>
			<xsl:when test="contains(translate($uri, '#', '/'), '/')">
				<xsl:call-template name="local">
					<xsl:with-param name="uri" select="substring-after(translate($uri, '#', '/'), '/')"/>
				</xsl:call-template>
			</xsl:when>
			<xsl:otherwise>
				<xsl:value-of select="$uri"/>
			</xsl:otherwise>
		</xsl:choose>
	</xsl:template>
</xsl:stylesheet>
