<?xml version="1.0" encoding="utf-8"?>
<!-- Copies a stylesheet, replacing the text of each loc:text element by its translation from ext:LocalizeString. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:ext="urn:ext-describe" xmlns:loc="urn:localize">
  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()"/>
    </xsl:copy>
  </xsl:template>
  <xsl:template match="loc:text">
    <xsl:value-of select="ext:LocalizeString(string(.), false())"/>
  </xsl:template>
</xsl:stylesheet>
