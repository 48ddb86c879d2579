<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the service's answer (AnalyzeImageResponse/Result[@service]/Description) into one HTML page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:ext="urn:ext-describe" xmlns:loc="urn:localize" exclude-result-prefixes="ext loc">
  <xsl:output method="html"/>
  <xsl:param name="ourimage"/>
  <xsl:param name="script"/>
  <xsl:param name="language"/>
  <xsl:param name="msftlogo"/>
  <xsl:param name="multiservice" select="0"/>
  <xsl:param name="debug" select="0"/>
  <xsl:template match="/">
    <html lang="{$language}">
      <head>
        <title><loc:text>Picture Smart Results</loc:text></title>
      </head>
      <body>
        <img alt="" src="data:image/jpeg;base64,{$ourimage}"/>
        <xsl:for-each select="AnalyzeImageResponse/Result[$multiservice = 1 or position() = 1]">
          <h2><xsl:value-of select="ext:LocalizeString(string(@service), false())"/></h2>
          <p><xsl:value-of select="ext:CleanupString(string(Description))" disable-output-escaping="yes"/></p>
          <xsl:if test="ext:ToLowerString(string(@service)) = 'microsoft'">
            <img alt="Microsoft" src="data:image/png;base64,{$msftlogo}"/>
          </xsl:if>
        </xsl:for-each>
        <xsl:if test="not($multiservice = 1)">
          <p><a href="script:{$script}"><loc:text>More results</loc:text></a></p>
        </xsl:if>
        <xsl:if test="$debug = 1">
          <pre><xsl:copy-of select="/"/></pre>
        </xsl:if>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
